/*
 * Decides whether a manifest is authentic, either from a manifest file path or from UTF-8 bytes
 * plus signature envelope JSON already held in memory.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// End-to-end path: parse manifest.sig, resolve pubkey, run signature combiner.
/// </summary>
public interface IManifestAuthenticityVerifier
{
    Task<ManifestAuthenticityResult> VerifyFilePairAsync(
        string manifestFilePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload is synchronous because a ReadOnlySpan cannot be held across an await, so the
    /// caller must supply both inputs.
    /// </summary>
    ManifestAuthenticityResult VerifyBytes(ReadOnlySpan<byte> manifestUtf8Bytes, string signatureEnvelopeJson);
}
