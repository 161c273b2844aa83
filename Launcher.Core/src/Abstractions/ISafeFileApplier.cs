/*
 * Applies a verified partial file for one manifest entry under an install root, and cleans up
 * stale artifacts there.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface ISafeFileApplier
{
    Task ApplyAsync(
        string installRoot,
        ManifestFileEntry entry,
        string verifiedPartialPath,
        CancellationToken cancellationToken = default);

    void CleanupStaleArtifacts(string installRoot);
}
