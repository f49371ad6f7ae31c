/*
 * Serializes the payload to UTF-8 JSON, signs those bytes with ECDSA over SHA-256 using a PKCS#8
 * private key, and wraps both.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FenbeTra.Licensing;

public static class LicenseSigner
{
    public static string Sign(LicensePayload payload, byte[] privateKeyPkcs8)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(privateKeyPkcs8, out _);
        // The signature covers these exact JSON bytes, which travel inside the license.
        var signature = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);
        return LicenseCodec.Wrap(payloadBytes, signature);
    }
}
