/*
 * Checks Ed25519 signatures over the raw manifest bytes using a JSON signature envelope that
 * carries alg, keyId and a Base64 sig. TryParseEnvelope checks that the envelope deserializes, has
 * all three fields and holds a signature of the right size. The string overload of Verify parses
 * first and then delegates to the envelope overload. That overload rechecks the fields, checks the
 * public key length, decodes the signature and runs the cryptographic check. Every failure becomes
 * a result built by Fail, with a status and a readable summary, instead of an exception; a null
 * envelope is the one case that throws.
 */
using System.Text.Json;
using Launcher.Core.Abstractions;
using Launcher.Models;
using NSec.Cryptography;

namespace Launcher.Infrastructure.Trust;

/// <summary>
/// Ed25519 verification via NSec.Cryptography (libsodium-backed).
/// Signature is computed over exact Manifest bytes (no canonicalization).
/// </summary>
public sealed class Ed25519ManifestSignatureVerifier : IManifestSignatureVerifier
{
    /// <summary>
    /// These are the raw Ed25519 sizes. Other classes reuse PublicKeySize to validate trusted keys.
    /// </summary>
    public const int PublicKeySize = 32;
    public const int SignatureSize = 64;

    /// <summary>
    /// Parsing is strict: property names must match case exactly, and comments or trailing commas
    /// make the JSON invalid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        AllowTrailingCommas = false,
    };

    public bool TryParseEnvelope(string? signatureEnvelopeJson, out ManifestSignatureEnvelope? envelope, out string? error)
    {
        envelope = null;
        error = null;
        if (string.IsNullOrWhiteSpace(signatureEnvelopeJson))
        {
            error = "Signature envelope JSON is empty.";
            return false;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<ManifestSignatureEnvelope>(signatureEnvelopeJson, JsonOptions);
            if (parsed is null)
            {
                error = "Signature envelope deserialized to null.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(parsed.Alg))
            {
                error = "Signature envelope 'alg' is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(parsed.KeyId))
            {
                error = "Signature envelope 'keyId' is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(parsed.Sig))
            {
                error = "Signature envelope 'sig' is required.";
                return false;
            }

            // The sig is decoded here only to check its Base64 encoding and 64-byte length. The
            // bytes are discarded and decoded again in Verify.
            if (!TryDecodeSignature(parsed.Sig, out _, out var decodeError))
            {
                error = decodeError;
                return false;
            }

            envelope = parsed;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception thrown during deserialization is reported as invalid JSON, with the
            // exception message embedded in the error.
            error = $"Signature envelope is not valid JSON: {ex.Message}";
            return false;
        }
    }

    public ManifestSignatureVerificationResult Verify(
        ReadOnlySpan<byte> manifestUtf8Bytes,
        string? signatureEnvelopeJson,
        ReadOnlySpan<byte> ed25519PublicKey)
    {
        // Any parse failure is reported as MalformedEnvelope whichever field was at fault, because
        // TryParseEnvelope returns only a message.
        if (!TryParseEnvelope(signatureEnvelopeJson, out var envelope, out var parseError) || envelope is null)
        {
            return Fail(ManifestSignatureStatus.MalformedEnvelope, parseError ?? "Invalid envelope.");
        }

        return Verify(manifestUtf8Bytes, envelope, ed25519PublicKey);
    }

    public ManifestSignatureVerificationResult Verify(
        ReadOnlySpan<byte> manifestUtf8Bytes,
        ManifestSignatureEnvelope envelope,
        ReadOnlySpan<byte> ed25519PublicKey)
    {
        // The fields are rechecked here because this overload can receive an envelope that never
        // went through TryParseEnvelope.
        ArgumentNullException.ThrowIfNull(envelope);

        if (string.IsNullOrWhiteSpace(envelope.Alg))
        {
            return Fail(ManifestSignatureStatus.MalformedEnvelope, "Signature envelope 'alg' is required.", envelope);
        }

        // The name is trimmed but compared case-sensitively, so 'ed25519' is rejected as
        // UnsupportedAlgorithm.
        if (!string.Equals(envelope.Alg.Trim(), "Ed25519", StringComparison.Ordinal))
        {
            return Fail(
                ManifestSignatureStatus.UnsupportedAlgorithm,
                $"Unsupported signature algorithm '{envelope.Alg}' (expected Ed25519).",
                envelope);
        }

        if (string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            return Fail(ManifestSignatureStatus.UnknownKeyId, "Signature envelope 'keyId' is required.", envelope);
        }

        // The key length is checked before the signature is decoded. A wrong-sized trusted key is
        // therefore reported as MalformedTrustedKey even when the sig is also bad.
        if (ed25519PublicKey.Length != PublicKeySize)
        {
            return Fail(
                ManifestSignatureStatus.MalformedTrustedKey,
                $"Ed25519 public key must be {PublicKeySize} bytes (got {ed25519PublicKey.Length}).",
                envelope);
        }

        // An empty sig, a non-Base64 sig and a sig of the wrong length all map to the Missing
        // status.
        if (!TryDecodeSignature(envelope.Sig, out var signature, out var sigError))
        {
            return Fail(ManifestSignatureStatus.Missing, sigError ?? "Invalid sig encoding.", envelope);
        }

        try
        {
            var algorithm = SignatureAlgorithm.Ed25519;
            // If Import throws for the raw key, the catch below reports Error rather than
            // VerificationFailed.
            var publicKey = PublicKey.Import(algorithm, ed25519PublicKey, KeyBlobFormat.RawPublicKey);
            // Verification runs over exactly the bytes given. Any re-encoding, whitespace change
            // or byte-order mark in the manifest makes an otherwise valid signature fail.
            var ok = algorithm.Verify(publicKey, manifestUtf8Bytes, signature);
            if (!ok)
            {
                return Fail(
                    ManifestSignatureStatus.VerificationFailed,
                    "Ed25519 signature does not match Manifest bytes (tampered or wrong key).",
                    envelope);
            }

            // KeyId is reported trimmed, and Algorithm is always the canonical string whatever
            // whitespace surrounded the envelope's alg.
            return new ManifestSignatureVerificationResult
            {
                Status = ManifestSignatureStatus.Valid,
                KeyId = envelope.KeyId.Trim(),
                Algorithm = "Ed25519",
                Summary = $"Manifest signature valid (keyId={envelope.KeyId.Trim()}).",
            };
        }
        catch (Exception ex)
        {
            return Fail(ManifestSignatureStatus.Error, $"Signature verification failed: {ex.Message}", envelope);
        }
    }

    /// <summary>
    /// Surrounding whitespace is trimmed before decoding. On every failure the out signature is the
    /// empty array, so callers never see partly decoded bytes.
    /// </summary>
    private static bool TryDecodeSignature(string? sigBase64, out byte[] signature, out string? error)
    {
        signature = Array.Empty<byte>();
        error = null;
        if (string.IsNullOrWhiteSpace(sigBase64))
        {
            error = "Signature envelope 'sig' is empty.";
            return false;
        }

        try
        {
            signature = Convert.FromBase64String(sigBase64.Trim());
        }
        catch (FormatException)
        {
            error = "Signature envelope 'sig' is not valid Base64.";
            return false;
        }

        if (signature.Length != SignatureSize)
        {
            error = $"Ed25519 signature must be {SignatureSize} bytes after Base64 decode (got {signature.Length}).";
            signature = Array.Empty<byte>();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a failure result. Envelope fields are copied trimmed and only when non-blank, so a
    /// null envelope or a blank field gives null rather than an empty string.
    /// </summary>
    private static ManifestSignatureVerificationResult Fail(
        ManifestSignatureStatus status,
        string summary,
        ManifestSignatureEnvelope? envelope = null) =>
        new()
        {
            Status = status,
            KeyId = string.IsNullOrWhiteSpace(envelope?.KeyId) ? null : envelope.KeyId.Trim(),
            Algorithm = string.IsNullOrWhiteSpace(envelope?.Alg) ? null : envelope.Alg.Trim(),
            Summary = summary,
        };
}
