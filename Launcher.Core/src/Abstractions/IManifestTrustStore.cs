/*
 * Keeps the trusted manifest state for an install root: the root's trust directory, promotion of
 * new manifest bytes with their signature envelope, recovery, and reads of the accepted watermark
 * and active generation. Every call takes the install root, so this state is addressed per root.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IManifestTrustStore
{
    string GetTrustDirectory(string installRoot);

    Task<ManifestTrustPromoteResult> TryPromoteAsync(
        string installRoot,
        byte[] manifestUtf8Bytes,
        string signatureEnvelopeJson,
        CancellationToken cancellationToken = default);

    Task<ManifestTrustRecoveryResult> RecoverAsync(
        string installRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result means a watermark may be absent, and callers must handle null before
    /// they compare against it.
    /// </summary>
    Task<AcceptedWatermark?> TryReadWatermarkAsync(
        string installRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like the watermark read, this may yield null, so a missing active generation has to be
    /// handled by the caller.
    /// </summary>
    Task<int?> TryReadActiveGenerationAsync(
        string installRoot,
        CancellationToken cancellationToken = default);
}
