/*
 * Reports the game server as online when a TCP connection to the configured host and port succeeds
 * within three seconds. Settings are reloaded on every call, and a blank host or a non-positive
 * port falls back to built-in defaults. The result is Online on connect, Offline on timeout or
 * ordinary socket errors, and Unavailable, carrying the exception message, for any other error.
 */
using System.Net.Sockets;
using Launcher.Core.Abstractions;
using Launcher.Core.Validation;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Status;

/// <summary>
/// Online/offline probe using TCP connect to the remote Connect Server (not loaded MU.exe).
/// Defaults to 203.0.113.10:44406; host/port overridable via LauncherSettings.
/// </summary>
public sealed class TcpConnectServerStatusProvider : IServerStatusProvider
{
    /// <summary>
    /// The timeout is applied through a linked token, so the caller's own cancellation still takes
    /// effect.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly ILauncherSettingsStore _settingsStore;
    private readonly ILogger<TcpConnectServerStatusProvider> _logger;

    public TcpConnectServerStatusProvider(
        ILauncherSettingsStore settingsStore,
        ILogger<TcpConnectServerStatusProvider> logger)
    {
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public async Task<ServerStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var settings = _settingsStore.Load();
        const string defaultConnectHost = "203.0.113.10";
        var host = string.IsNullOrWhiteSpace(settings.ServerHost)
            ? defaultConnectHost
            : settings.ServerHost.Trim();
        var port = settings.ServerPort <= 0 ? ServerEndpointValidator.RequiredConnectPort : settings.ServerPort;

        try
        {
            using var client = new TcpClient();
            // Linking lets either the caller or the three-second timer cancel ConnectAsync.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ConnectTimeout);

            await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            // A connect that returns without leaving the client connected falls through to
            // Offline.
            if (client.Connected)
            {
                return new ServerStatusSnapshot
                {
                    Availability = ServerAvailability.Online,
                    DisplayText = "Status: Online",
                    Detail = $"{host}:{port}",
                    CheckedAt = DateTimeOffset.UtcNow,
                };
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only timeouts reach this handler. The filter excludes cancellation by the caller,
            // which propagates out as OperationCanceledException.
            _logger.LogDebug("Connect Server probe timed out for {Host}:{Port}", host, port);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or ArgumentException)
        {
            _logger.LogDebug(ex, "Connect Server probe failed for {Host}:{Port}", host, port);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Unexpected Connect Server probe error for {Host}:{Port}", host, port);
            return new ServerStatusSnapshot
            {
                Availability = ServerAvailability.Unavailable,
                DisplayText = "Server status unavailable",
                Detail = ex.Message,
                CheckedAt = DateTimeOffset.UtcNow,
            };
        }

        // Reached after a timeout, a socket or argument error, or a connect that did not leave the
        // client connected.
        return new ServerStatusSnapshot
        {
            Availability = ServerAvailability.Offline,
            DisplayText = "Status: Offline",
            Detail = $"{host}:{port}",
            CheckedAt = DateTimeOffset.UtcNow,
        };
    }
}
