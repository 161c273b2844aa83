/*
 * Downloads one manifest object from an absolute URL to a destination path, and reports repair
 * progress while it does so.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IManifestObjectDownloader
{
    /// <summary>
    /// expectedSize may be null, and currentPath is required even when progress is null.
    /// </summary>
    Task DownloadAsync(
        Uri absoluteObjectUrl,
        string destinationPath,
        long? expectedSize,
        IProgress<ClientRepairProgress>? progress,
        string currentPath,
        CancellationToken cancellationToken = default);
}
