/*
 * The result of one server status probe: availability, the text shown to the player, a detail
 * line and when it was taken.
 */
namespace Launcher.Models;

public enum ServerAvailability
{
    Online,
    Offline,
    Unavailable,
}

/// <summary>One server status reading.</summary>
public sealed class ServerStatusSnapshot
{
    public ServerAvailability Availability { get; init; }

    public string DisplayText { get; init; } = string.Empty;

    public string? Detail { get; init; }

    public DateTimeOffset CheckedAt { get; init; }
}
