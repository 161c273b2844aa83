/*
 * Reads the manifest file at the given path into a ClientManifest, asynchronously and cancellably.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IManifestLoader
{
    Task<ClientManifest> LoadAsync(string manifestFilePath, CancellationToken cancellationToken = default);
}
