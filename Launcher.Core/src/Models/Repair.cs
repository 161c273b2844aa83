/*
 * Repair and update of the client from the update channel: its phases, progress reports, result
 * and the channel options the orchestrator builds from the settings.
 */
namespace Launcher.Models;

/// <summary>Repair phases, as reported in progress and in the result.</summary>
public enum ClientRepairPhase
{
    Checking,
    UpToDate,
    RepairRequired,
    Downloading,
    DownloadingFile,
    Verifying,
    VerifyingFile,
    Applying,
    ApplyingFile,
    UpdatingLauncher,
    RestartRequired,
    Complete,
    Cancelled,
    Failed,
}

/// <summary>One progress report of a repair or of a download within it.</summary>
public sealed class ClientRepairProgress
{
    public ClientRepairPhase Phase { get; init; }

    public string? CurrentPath { get; init; }

    public string? Message { get; init; }

    public int FilesTotal { get; init; }

    public int FilesCompleted { get; init; }

    public long BytesReceived { get; init; }

    public long BytesTotal { get; init; }

    public double? BytesPerSecond { get; init; }
}

/// <summary>Outcome of a repair; FinalVerification is the verify run that decided CanStart.</summary>
public sealed class ClientRepairResult
{
    public ClientRepairPhase Phase { get; init; }

    public string Summary { get; init; } = string.Empty;

    public bool CanStart { get; init; }

    public ManifestVerificationResult? FinalVerification { get; init; }

    public bool RequiresLauncherRestart { get; init; }

    public string? NewLauncherPath { get; init; }
}

/// <summary>Where and how the client is updated.</summary>
public sealed class UpdateChannelOptions
{
    /// <summary>Channel root, ending with '/'.</summary>
    public string BaseUrl { get; init; } = string.Empty;

    public bool AllowInsecureHttp { get; init; }

    public bool AllowUnsignedReleaseUpdates { get; init; }

    public int MaxParallelDownloads { get; init; } = 1;

    public int MaxRetries { get; init; }

    public int TimeoutSeconds { get; init; }
}
