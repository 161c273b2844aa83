/*
 * Always reports the server as Unavailable, with a fixed detail message and the current UTC time,
 * and does no network work.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Status;

/// <summary>
/// Returns Unavailable status until a real Connect Server / status API is wired.
/// </summary>
public sealed class UnavailableServerStatusProvider : IServerStatusProvider
{
    private readonly ILogger<UnavailableServerStatusProvider> _logger;

    public UnavailableServerStatusProvider(ILogger<UnavailableServerStatusProvider> logger)
    {
        _logger = logger;
    }

    public Task<ServerStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Server status endpoint not configured; returning Unavailable");

        // The result completes synchronously through Task.FromResult, so awaiting callers never
        // wait.
        return Task.FromResult(new ServerStatusSnapshot
        {
            Availability = ServerAvailability.Unavailable,
            DisplayText = "Server status unavailable",
            Detail = "No status API configured yet.",
            CheckedAt = DateTimeOffset.UtcNow,
        });
    }
}
