/*
 * Decides whether a manifest can be trusted by pairing it with its signature envelope and the
 * trust store's policy. VerifyFilePairAsync reads the manifest and, if present, the envelope file
 * next to it, then passes both to VerifyBytes. VerifyBytes either applies the unsigned-manifest
 * policy or parses the envelope, resolves the public key by keyId and runs the signature check.
 * Once the manifest has been read, every result carries a copy of its bytes, so callers can use
 * the bytes that were checked instead of rereading the file.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Trust;

/// <summary>
/// Combines TrustStore key resolution + Ed25519 verification on exact Manifest bytes.
/// File layout: manifest.json + manifest.json.sig.
/// </summary>
public sealed class ManifestAuthenticityVerifier : IManifestAuthenticityVerifier
{
    public const string SignatureFileSuffix = ".sig";

    private readonly ITrustStore _trustStore;
    private readonly IManifestSignatureVerifier _signatureVerifier;
    private readonly ILogger<ManifestAuthenticityVerifier> _logger;

    public ManifestAuthenticityVerifier(
        ITrustStore trustStore,
        IManifestSignatureVerifier signatureVerifier,
        ILogger<ManifestAuthenticityVerifier> logger)
    {
        _trustStore = trustStore;
        _signatureVerifier = signatureVerifier;
        _logger = logger;
    }

    public async Task<ManifestAuthenticityResult> VerifyFilePairAsync(
        string manifestFilePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestFilePath);
        if (!File.Exists(manifestFilePath))
        {
            return Fail(ManifestAuthenticityStatus.ManifestMissing, $"Manifest file not found: {manifestFilePath}");
        }

        byte[] manifestBytes;
        try
        {
            manifestBytes = await File.ReadAllBytesAsync(manifestFilePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read Manifest bytes from {Path}", manifestFilePath);
            return Fail(ManifestAuthenticityStatus.Error, $"Cannot read Manifest: {ex.Message}");
        }

        // The envelope path is the manifest path plus .sig. If that file is absent, envelopeJson
        // stays null and VerifyBytes treats the manifest as unsigned.
        var sigPath = manifestFilePath + SignatureFileSuffix;
        string? envelopeJson = null;
        if (File.Exists(sigPath))
        {
            try
            {
                envelopeJson = await File.ReadAllTextAsync(sigPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read signature envelope from {Path}", sigPath);
                return Fail(ManifestAuthenticityStatus.Error, $"Cannot read signature file: {ex.Message}", manifestBytes);
            }
        }

        return VerifyBytes(manifestBytes, envelopeJson);
    }

    public ManifestAuthenticityResult VerifyBytes(
        ReadOnlySpan<byte> manifestUtf8Bytes,
        string? signatureEnvelopeJson)
    {
        // The bytes are copied once up front, so every result, success or failure, holds bytes
        // independent of the caller's buffer.
        var copy = manifestUtf8Bytes.ToArray();
        if (string.IsNullOrWhiteSpace(signatureEnvelopeJson))
        {
            return HandleMissingSignature(copy);
        }

        // Any envelope problem, including a bad or wrong-length sig, stops here as
        // MalformedEnvelope before any key lookup.
        if (!_signatureVerifier.TryParseEnvelope(signatureEnvelopeJson, out var envelope, out var parseError) || envelope is null)
        {
            return Fail(ManifestAuthenticityStatus.MalformedEnvelope, parseError ?? "Invalid signature envelope.", manifestBytes: copy);
        }

        // Alg is known to be non-blank here because TryParseEnvelope succeeded. Checking it before
        // the key lookup reports an unknown algorithm as such, not as an unknown key.
        if (!string.Equals(envelope.Alg.Trim(), "Ed25519", StringComparison.Ordinal))
        {
            return Fail(
                ManifestAuthenticityStatus.UnsupportedAlgorithm,
                $"Unsupported signature algorithm '{envelope.Alg}'.",
                copy,
                keyId: envelope.KeyId,
                algorithm: envelope.Alg);
        }

        // The key is looked up by the envelope's keyId, and any lookup error from the store
        // becomes UnknownTrustKey.
        if (!_trustStore.TryResolvePublicKey(envelope.KeyId, "Ed25519", out var publicKey, out var keyError))
        {
            return Fail(
                ManifestAuthenticityStatus.UnknownTrustKey,
                keyError ?? $"Unknown keyId '{envelope.KeyId}'.",
                copy,
                keyId: envelope.KeyId,
                algorithm: envelope.Alg);
        }

        // Verification uses the caller's original span, which holds the same bytes as copy.
        var verification = _signatureVerifier.Verify(manifestUtf8Bytes, envelope, publicKey);
        if (!verification.IsValid)
        {
            // Maps the verifier's status onto this class's statuses. Signature-encoding failures
            // (Missing) and a blank keyId both surface as MalformedEnvelope. Error and any
            // unlisted status fall through to SignatureMismatch.
            var mapped = verification.Status switch
            {
                ManifestSignatureStatus.UnsupportedAlgorithm => ManifestAuthenticityStatus.UnsupportedAlgorithm,
                ManifestSignatureStatus.VerificationFailed => ManifestAuthenticityStatus.SignatureMismatch,
                ManifestSignatureStatus.MalformedEnvelope => ManifestAuthenticityStatus.MalformedEnvelope,
                ManifestSignatureStatus.Missing => ManifestAuthenticityStatus.MalformedEnvelope,
                ManifestSignatureStatus.UnknownKeyId => ManifestAuthenticityStatus.MalformedEnvelope,
                ManifestSignatureStatus.MalformedTrustedKey => ManifestAuthenticityStatus.Error,
                _ => ManifestAuthenticityStatus.SignatureMismatch,
            };

            return Fail(mapped, verification.Summary, copy, verification.KeyId, verification.Algorithm);
        }

        _logger.LogInformation(
            "Manifest authenticity OK (flavor={Flavor}, keyId={KeyId})",
            _trustStore.Flavor,
            verification.KeyId);

        return new ManifestAuthenticityResult
        {
            Status = ManifestAuthenticityStatus.Valid,
            ManifestUtf8Bytes = copy,
            KeyId = verification.KeyId,
            Algorithm = verification.Algorithm,
            UsedUnsignedLabPath = false,
            Summary = verification.Summary,
        };
    }

    /// <summary>
    /// A missing or blank envelope is rejected when the store requires signing, or whenever the
    /// flavor is PublicRelease. Otherwise the manifest is accepted as Valid with
    /// UsedUnsignedLabPath set and no key or algorithm.
    /// </summary>
    private ManifestAuthenticityResult HandleMissingSignature(byte[] manifestBytes)
    {
        if (_trustStore.RequireSignedManifest || _trustStore.Flavor == UpdateTrustFlavor.PublicRelease)
        {
            return Fail(
                ManifestAuthenticityStatus.MissingSignature,
                "Manifest signature is required (PublicRelease / RequireSignedManifest). Missing manifest.json.sig.",
                manifestBytes);
        }

        _logger.LogWarning(
            "Accepting unsigned Manifest under Lab TrustStore policy (flavor={Flavor})",
            _trustStore.Flavor);

        return new ManifestAuthenticityResult
        {
            Status = ManifestAuthenticityStatus.Valid,
            ManifestUtf8Bytes = manifestBytes,
            UsedUnsignedLabPath = true,
            Summary = "Unsigned Manifest accepted under Lab TrustStore policy (local fixtures).",
        };
    }

    /// <summary>
    /// Every failure reports UsedUnsignedLabPath as false. ManifestUtf8Bytes is null only when the
    /// manifest itself was missing or could not be read.
    /// </summary>
    private static ManifestAuthenticityResult Fail(
        ManifestAuthenticityStatus status,
        string summary,
        byte[]? manifestBytes = null,
        string? keyId = null,
        string? algorithm = null) =>
        new()
        {
            Status = status,
            ManifestUtf8Bytes = manifestBytes,
            KeyId = keyId,
            Algorithm = algorithm,
            UsedUnsignedLabPath = false,
            Summary = summary,
        };
}
