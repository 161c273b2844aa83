/*
 * Checks the Connect Server host and port before launch and offers a separate DNS probe.
 * TryValidate runs its checks in a fixed order and returns the first failure as a user-facing
 * message, or an empty string on success. The host must match a DNS hostname pattern or parse as
 * an IP address, and the port must equal one fixed value. ProbeDnsAsync skips IP literals and
 * turns resolution errors into a warning instead of throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Validation;

/// <summary>
/// Validates the Connect Server endpoint used to build the native game login string.
/// </summary>
public static partial class ServerEndpointValidator
{
    /// <summary>Connect Server port expected by the open-source MuMain client.</summary>
    public const int RequiredConnectPort = 44406;

    public static bool TryValidate(string host, int port, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(host))
        {
            error = "Server host is not configured. Open Settings and enter the Connect Server address.";
            return false;
        }

        // All following checks use the trimmed host, and the caller also trims before building the
        // launch request.
        var trimmed = host.Trim();
        if (trimmed.Length > 253)
        {
            error = "Server host is too long.";
            return false;
        }

        // Spaces, quotes, slashes, backslashes, semicolons, pipes and ampersands are refused
        // before the host is placed into the connect argument.
        if (trimmed.Contains(' ', StringComparison.Ordinal) ||
            trimmed.Contains('"', StringComparison.Ordinal) ||
            trimmed.Contains('\'') ||
            trimmed.Contains('\\', StringComparison.Ordinal) ||
            trimmed.Contains('/', StringComparison.Ordinal) ||
            trimmed.Contains(';', StringComparison.Ordinal) ||
            trimmed.Contains('|', StringComparison.Ordinal) ||
            trimmed.Contains('&', StringComparison.Ordinal))
        {
            error = "Server host contains invalid characters.";
            return false;
        }

        // Only these exact loopback literals are rejected, so other 127.x.x.x addresses pass this
        // check.
        if (trimmed == "127.0.0.1" || trimmed == "::1")
        {
            error = "127.0.0.1 is blocked by the game client. Use another address (for local tests, 127.127.127.127).";
            return false;
        }

        var looksLikeHostname = HostPattern.IsMatch(trimmed);
        var looksLikeIp = IPAddress.TryParse(trimmed, out _);
        if (!looksLikeHostname && !looksLikeIp)
        {
            error = "Server host must be a hostname or IP address.";
            return false;
        }

        // Any port other than RequiredConnectPort is rejected, including otherwise valid ones such
        // as 44405.
        if (port != RequiredConnectPort)
        {
            error = $"Connect Server port must be {RequiredConnectPort} for the open-source MuMain client (not 44405).";
            return false;
        }

        if (port is < 1 or > 65535)
        {
            error = "Server port is out of range.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Optional non-blocking DNS sanity check before launch. Returns a warning string when resolution fails.
    /// </summary>
    public static async Task<(bool ok, string? message)> ProbeDnsAsync(string host, CancellationToken ct)
    {
        // IP literals need no lookup, so they always succeed.
        if (IPAddress.TryParse(host, out _))
        {
            return (true, null);
        }

        try
        {
            // Only an IPv4 lookup is made and the addresses are discarded; success alone matters.
            // Cancellation exceptions are not caught and reach the caller.
            await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
            return (true, null);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return (false, $"Could not resolve host “{host}”. Check the address or your network.");
        }
    }

    /// <summary>
    /// Labels are 1 to 63 characters long, alphanumeric at both ends with hyphens allowed inside,
    /// separated by single dots, and the whole string is at most 253 characters.
    /// </summary>
    [GeneratedRegex(@"^(?=.{1,253}$)([a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)(\.[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)*$", RegexOptions.CultureInvariant)]
    private static partial Regex HostRegex();

    private static readonly Regex HostPattern = HostRegex();
}
