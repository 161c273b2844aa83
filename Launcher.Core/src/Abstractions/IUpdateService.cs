/*
 * Answers asynchronously whether an update is available, and reports only a yes or no.
 */
namespace Launcher.Core.Abstractions;

public interface IUpdateService
{
    Task<bool> IsUpdateAvailableAsync(CancellationToken cancellationToken = default);
}
