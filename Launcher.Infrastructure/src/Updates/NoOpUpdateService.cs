/*
 * Stands in for update checks by always reporting that no update is available and logging each
 * call at debug level, with no state and no network access.
 */
using Launcher.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Updates;

public sealed class NoOpUpdateService : IUpdateService
{
    private readonly ILogger<NoOpUpdateService> _logger;

    public NoOpUpdateService(ILogger<NoOpUpdateService> logger)
    {
        _logger = logger;
    }

    public Task<bool> IsUpdateAvailableAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Update service is a no-op in MVP");
        return Task.FromResult(false);
    }
}
