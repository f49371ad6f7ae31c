/*
 * Checks license text against an embedded public key: unwrap, verify the ECDSA SHA-256 signature
 * over the raw payload bytes, then deserialize. Empty input, bad format, key import errors, a
 * wrong signature or bad JSON all return false with a null payload.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FenbeTra.Licensing;

public static class LicenseVerifier
{
    private static readonly byte[] PublicKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7202h5SbkyFPFvNTyBtqBDktUyMKbcDSgrLHnqDHEFYlOkWz8C5RjQI+Gk0v+EsUiUqDE+BBgyVxkEFmogEQHw==");

    public static bool TryVerify(string licenseText, out LicensePayload? payload)
        => TryVerify(licenseText, PublicKey, out payload);

    /// <summary>
    /// Takes the SubjectPublicKeyInfo key explicitly; the public overload passes the embedded one.
    /// </summary>
    internal static bool TryVerify(string licenseText, byte[] publicKey, out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(licenseText))
            return false;
        if (publicKey.Length == 0)
            return false;

        if (!LicenseCodec.TryUnwrap(licenseText, out var payloadBytes, out var signatureBytes))
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // Deserializing only after the signature matches means unsigned JSON is never parsed.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return false;

            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            // A JSON literal null deserializes to null, so it also returns false.
            return payload != null;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
