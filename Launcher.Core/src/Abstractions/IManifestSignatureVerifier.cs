using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// Ed25519 + RSA-4096 combiner. Pure crypto over a byte blob + envelope.
/// </summary>
public interface IManifestSignatureVerifier
{
    /// <summary>
    /// Parse envelope JSON without verifying. Used by callers that need keyId / alg / generatedUtc
    /// to look up a pubkey and apply watermark + ceiling checks BEFORE crypto verification.
    /// </summary>
    bool TryParseEnvelope(string signatureEnvelopeJson, out ManifestSignatureEnvelope envelope, out string error);

    /// <summary>
    /// Verify an envelope given as JSON.
    /// </summary>
    ManifestSignatureVerificationResult Verify(
        ReadOnlySpan<byte> manifestUtf8Bytes,
        string signatureEnvelopeJson,
        ReadOnlySpan<byte> ed25519PublicKey);

    /// <summary>
    /// Verify a typed (already-parsed) envelope instance.
    /// </summary>
    ManifestSignatureVerificationResult Verify(
        ReadOnlySpan<byte> manifestUtf8Bytes,
        ManifestSignatureEnvelope envelope,
        ReadOnlySpan<byte> ed25519PublicKey);
}
