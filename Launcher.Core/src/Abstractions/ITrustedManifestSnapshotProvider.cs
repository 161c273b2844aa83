/*
 * Resolves the trusted manifest snapshot for an install root and can later check that a snapshot
 * still matches what is on disk.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface ITrustedManifestSnapshotProvider
{
    /// <summary>
    /// A snapshot obtained here is what IsSnapshotStillCurrentAsync later takes back, so the two
    /// calls bracket any work done against that snapshot.
    /// </summary>
    Task<TrustedManifestResolveResult> ResolveAsync(
        string installRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true when disk still matches the snapshot revision identity.
    /// Use before commit-publishing rehashed verification state.
    /// </summary>
    Task<bool> IsSnapshotStillCurrentAsync(
        TrustedManifestSnapshot snapshot,
        CancellationToken cancellationToken = default);
}
