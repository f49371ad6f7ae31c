/*
 * Tests the licence round trip: LicenseSigner signs a payload, LicenseCodec wraps and unwraps the
 * text, and LicenseVerifier checks it against a public key. Each test makes a fresh P-256 key
 * pair, so a licence verifies only against the key that signed it. One theory damages the wrapped
 * text, signature or key in one place per case and expects the check to fail with no payload. The
 * last theory shows that LicenseService, reading from a temporary folder, reports no licensee
 * whether the licence file is missing or signed with a test key.
 */
using System.Security.Cryptography;
using System.Text;
using FenbeTra.App.Services;
using FenbeTra.Licensing;
using Xunit;

namespace FenbeTra.Tests;

/// <summary>
/// Every licence here is signed with a key pair made inside the test, so none passes the real
/// (public-key) check.
/// </summary>
public sealed class LicensingTests
{
    /// <summary>
    /// PKCS#8 private and SubjectPublicKeyInfo public bytes are the two forms that Sign and
    /// TryVerify take in these tests.
    /// </summary>
    private static (byte[] PrivateKey, byte[] PublicKey) NewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void SignedLicence_VerifiesWithItsKeyEvenRewrapped()
    {
        var (privateKey, publicKey) = NewKeyPair();
        var text = LicenseSigner.Sign(new LicensePayload("Jiří Novák", new DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Utc), 24, ["pdf"]), privateKey);

        // As pasted from a mail: CRLF line ends and indented lines.
        Assert.True(LicenseVerifier.TryVerify(text.Replace("\n", "\r\n    "), publicKey, out var payload));

        Assert.Equal("Jiří Novák", payload!.Name);
        Assert.Equal(new DateTime(2028, 1, 15, 0, 0, 0, DateTimeKind.Utc), payload.ExpiresAtUtc);
        Assert.Equal(["pdf"], payload.Flags);
    }

    [Theory]
    [InlineData("payload changed")]
    [InlineData("signature changed")]
    [InlineData("other key")]
    [InlineData("garbled key")]
    [InlineData("not base64")]
    [InlineData("no separator")]
    [InlineData("signed null payload")]
    public void TamperedOrGarbledLicence_DoesNotVerify(string fault)
    {
        var (privateKey, publicKey) = NewKeyPair();
        var text = LicenseSigner.Sign(new LicensePayload("Jan Novak", new DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Utc)), privateKey);
        // Unwrapping first gives the raw payload bytes and signature, so each case below can
        // change one of them and wrap the result again.
        Assert.True(LicenseCodec.TryUnwrap(text, out var payloadBytes, out var signature));

        switch (fault)
        {
            case "payload changed":
                // The payload text changes but the old signature stays, so the signature no longer
                // matches the bytes.
                text = LicenseCodec.Wrap(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payloadBytes).Replace("Jan", "Petr")), signature);
                break;
            case "signature changed":
                // Flipping the lowest bit of the last signature byte is the smallest change to the
                // signature.
                signature[^1] ^= 1;
                text = LicenseCodec.Wrap(payloadBytes, signature);
                break;
            case "other key":
                publicKey = NewKeyPair().PublicKey;
                break;
            case "garbled key":
                publicKey = [1, 2, 3];
                break;
            case "not base64":
                // Puts a '!' four characters into the line after the first line break, where the
                // test expects base64 text.
                text = text.Insert(text.IndexOf('\n') + 5, "!");
                break;
            case "no separator":
                // Removes every '.', the character the test takes as the separator between the
                // wrapped parts.
                text = text.Replace(".", "");
                break;
            case "signed null payload":
                // A correct signature over the bytes of the literal null, so the check must fail
                // on the payload itself and not on the signature.
                text = SignRaw("null"u8.ToArray(), privateKey);
                break;
        }

        // Whatever the fault, TryVerify must return false and leave the out payload null.
        Assert.False(LicenseVerifier.TryVerify(text, publicKey, out var payload));
        Assert.Null(payload);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LicenseService_WithoutAGenuineLicence_HasNoLicensee(bool writeTestSignedLicence)
    {
        var directory = Directory.CreateTempSubdirectory("fenbetra-licence-").FullName;
        try
        {
            if (writeTestSignedLicence)
            {
                var text = LicenseSigner.Sign(new LicensePayload("Tester", DateTime.UtcNow), NewKeyPair().PrivateKey);
                File.WriteAllText(Path.Combine(directory, LicenseService.LicenseFileName), text);
            }

            // The service reads its licence file, if any, from the given folder when constructed.
            var service = new LicenseService(directory);

            Assert.Null(service.LicensedToName);
            Assert.Null(service.ExpiresAtUtc);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Signs any bytes with SHA-256 and wraps them without LicenseSigner, so a payload the signer
    /// would not build still carries a valid signature. ECDsa.Create() takes its curve from the
    /// imported PKCS#8 key.
    /// </summary>
    private static string SignRaw(byte[] payloadBytes, byte[] privateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
        return LicenseCodec.Wrap(payloadBytes, ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256));
    }
}
