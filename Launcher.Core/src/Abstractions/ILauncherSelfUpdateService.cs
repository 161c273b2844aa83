using Launcher.Models;

namespace Launcher.Core.Abstractions;

/// <summary>
/// Atomic LauncherUa.exe swap. Called by orchestrator during repair when
/// LauncherUa.exe has a newer hash than the running binary. Single-shot — does NOT loop.
/// </summary>
public interface ILauncherSelfUpdateService
{
    /// <summary>
    /// Try to swap LauncherUa.exe with the verified new version (already in _updates/{path}.part).
    /// Returns true if swap happened (caller MUST restart the process).
    /// </summary>
    Task<LauncherSelfUpdateResult> TryUpdateAsync(
        string installRoot,
        ClientManifest manifest,
        ManifestFileEntry launcherEntry,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Cleanup any stranded LauncherUa.exe.bak from previous run (called at boot).</summary>
    void CleanupStaleBackup(string installRoot);

    /// <summary>Re-exec the launcher executable at the given path.</summary>
    bool TryRelaunch(string exePath, out string error);
}
