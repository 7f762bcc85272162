/*
 * Creates and checks signed license tokens offline. SignPayload turns a payload into JSON and
 * signs the UTF-8 bytes with an RSA private key, using SHA-256 and PKCS#1 v1.5 padding. It then
 * wraps the Base64 payload and signature in a JSON envelope. TryVerifyToken reverses this: it
 * checks the signature over the exact decoded bytes before reading the payload. It then requires
 * the payload's machine fingerprint and install id to match the expected values, ignoring case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DALRONO.Core.Security;

/// <summary>
/// Fields carried inside the signed token; changing any of them after signing makes verification
/// fail.
/// </summary>
public sealed class LicenseTokenPayload
{
    public string MachineFingerprint { get; set; } = string.Empty;
    public string InstallId { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string Status { get; set; } = "PendingActivation";
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiryDateUtc { get; set; }
    public DateTime VerifiedAtUtc { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
}

/// <summary>
/// Outer JSON wrapper; the signature covers the decoded payload bytes, not the envelope text.
/// </summary>
public sealed class SignedLicenseEnvelope
{
    public string PayloadBase64 { get; set; } = string.Empty;
    public string SignatureBase64 { get; set; } = string.Empty;
}

public static class LicenseTokenHelper
{
    /// <summary>
    /// RSA public key in .NET XML form, used by TryVerifyToken when the caller passes no key.
    /// </summary>
    public const string EmbeddedPublicKeyXml = "<RSAKeyValue><Modulus>zSHIn+ea2GD4wQBFvTEGNKnGroOq9/rzwhbio4QS04Dq3j5+tJOP/hZu3bvILh/gXwYp8L4U/LfuF5S6x6OFT+CQl/gJpcXfm1cMmWhmAVtLrwB/gsuGjlKj9L6F+fnOcjayKSy6Q8eFIU6XVlNES6owxlJwKhp1t9ah+jQSbBVYlD6NQEweYp6tdWZdXLGRz4nrlt5LILcZA1QAQeKnJT+OuSN91t8RiGR3YCxjS77WqSz+NV7FN96q2o3BFMpV4yV5WOb3+A7GOZJlw4Mp1X+uT3j0y/i6bnzQUu6WkyWu9KzvdFE5MpjqbdP9JfbMpU0/b9mqsYc+rIWcG2uW5Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Signs a payload using a provided private RSA key
    /// </summary>
    public static string SignPayload(LicenseTokenPayload payload, string privateKeyXml)
    {
        string payloadJson = JsonSerializer.Serialize(payload);
        // These exact bytes are both signed and Base64-encoded, so the verifier checks what was
        // signed without serializing again.
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

        using var rsa = RSA.Create();
        // The XML must include the private key parameters, or SignData cannot produce a signature.
        rsa.FromXmlString(privateKeyXml);
        byte[] signatureBytes = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var envelope = new SignedLicenseEnvelope
        {
            PayloadBase64 = Convert.ToBase64String(payloadBytes),
            SignatureBase64 = Convert.ToBase64String(signatureBytes)
        };

        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>
    /// Verifies signed license token offline. If successful, returns the payload.
    /// </summary>
    public static bool TryVerifyToken(string signedTokenJson, string expectedFingerprint, string expectedInstallId, 
        out LicenseTokenPayload? payload, string? publicKeyXml = null)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(signedTokenJson))
            return false;

        // Malformed JSON or Base64, an unusable key or any other exception counts as a failed
        // verification and is not thrown.
        try
        {
            var envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(signedTokenJson);
            if (envelope == null || string.IsNullOrWhiteSpace(envelope.PayloadBase64) || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
                return false;

            byte[] payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            byte[] signatureBytes = Convert.FromBase64String(envelope.SignatureBase64);

            // Verify digital signature
            using var rsa = RSA.Create();
            // A null, empty or whitespace key argument falls back to the embedded key.
            rsa.FromXmlString(string.IsNullOrWhiteSpace(publicKeyXml) ? EmbeddedPublicKeyXml : publicKeyXml);
            
            // The payload is parsed only after this check passes, so JSON from an unsigned or
            // altered token is never read.
            bool isValid = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!isValid)
                return false;

            // Deserialize inner payload
            string innerJson = Encoding.UTF8.GetString(payloadBytes);
            var loadedPayload = JsonSerializer.Deserialize<LicenseTokenPayload>(innerJson);
            if (loadedPayload == null)
                return false;

            // Validate device & install identities
            if (!string.Equals(loadedPayload.MachineFingerprint, expectedFingerprint, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(loadedPayload.InstallId, expectedInstallId, StringComparison.OrdinalIgnoreCase))
                return false;

            // payload stays null on every failure path and is set only after all checks pass.
            payload = loadedPayload;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
