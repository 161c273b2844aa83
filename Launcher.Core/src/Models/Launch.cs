/*
 * What the orchestrator hands to the game process launcher, and what a launch reports back to the
 * main window.
 */
namespace Launcher.Models;

/// <summary>Start Main.exe in GameDirectory, connecting to ServerHost:ServerPort.</summary>
public sealed class LaunchRequest
{
    public string GameDirectory { get; init; } = string.Empty;

    public string MainExePath { get; init; } = string.Empty;

    public string ServerHost { get; init; } = string.Empty;

    public int ServerPort { get; init; }
}

/// <summary>Outcome of START: a started client, a refusal, or a launcher restart to do first.</summary>
public sealed class LaunchResult
{
    public bool Success { get; init; }

    /// <summary>Player-facing text for the status line.</summary>
    public string UserMessage { get; init; } = string.Empty;

    public string? TechnicalDetail { get; init; }

    public int? ProcessId { get; init; }

    public bool RequiresLauncherRestart { get; init; }

    public string? NewLauncherPath { get; init; }

    public static LaunchResult Started(int processId, string userMessage) =>
        new() { Success = true, ProcessId = processId, UserMessage = userMessage };

    public static LaunchResult Fail(string userMessage, string? technicalDetail = null) =>
        new() { Success = false, UserMessage = userMessage, TechnicalDetail = technicalDetail };

    public static LaunchResult RestartLauncher(string userMessage, string? newLauncherPath) =>
        new() { Success = false, UserMessage = userMessage, RequiresLauncherRestart = true, NewLauncherPath = newLauncherPath };
}
