/*
 * Fetches a ServerStatusSnapshot asynchronously and takes no input except an optional cancellation
 * token.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IServerStatusProvider
{
    Task<ServerStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default);
}
