/*
 * Drives the launcher from LauncherSettings: it resolves the game and install directories, checks
 * and verifies the client, repairs it, builds update channel options, and launches the game. Every
 * member takes the settings as an argument and does not hold them, so each call works from the
 * settings passed at that moment.
 */
using Launcher.Models;

namespace Launcher.Core.Services;

public interface ILaunchOrchestrator
{
    string ResolveGameDirectory(LauncherSettings settings);

    string ResolveInstallRoot(LauncherSettings settings);

    ClientIntegrityResult CheckClient(LauncherSettings settings);

    /// <summary>
    /// forceFullHash comes after cancellationToken, so a caller that wants it must name it or pass
    /// a token first.
    /// </summary>
    Task<ManifestVerificationResult> VerifyManifestAsync(
        LauncherSettings settings,
        IProgress<ManifestVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceFullHash = false);

    Task<ClientRepairResult> RepairClientAsync(
        LauncherSettings settings,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default);

    UpdateChannelOptions BuildUpdateChannelOptions(LauncherSettings settings);

    /// <summary>
    /// updateProgress uses the same ClientRepairProgress type as RepairClientAsync, so one progress
    /// handler can serve both calls.
    /// </summary>
    Task<LaunchResult> LaunchAsync(
        LauncherSettings settings,
        IProgress<ClientRepairProgress>? updateProgress = null,
        CancellationToken cancellationToken = default);
}
