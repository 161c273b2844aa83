/*
 * Result types and service contracts for the launcher's update, verification, repair and
 * game-start flow. The result classes are immutable once built and mostly carry flags plus a
 * human-readable summary. Two of them compute their outcome instead of storing it.
 * ManifestValidationResult is valid exactly when its error list is empty, and
 * TrustedManifestLoadResult succeeds only when both trust and a manifest are present. The
 * interfaces separate URL resolution, presence checks, repair, hashing with a reusable cache,
 * process probing and process launching, so an orchestrator can combine them.
 */
using System;
using System.Collections.Generic;
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public sealed class LauncherSelfUpdateResult
{
    public bool Success { get; init; }

    public bool RequiresRestart { get; init; }

    public string? NewExePath { get; init; }

    public string Summary { get; init; } = string.Empty;
}

public sealed class ManifestValidationResult
{
    /// <summary>
    /// Errors defaults to an empty array, so a result created without setting Errors counts as
    /// valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}

public sealed class TrustedManifestLoadResult
{
    public required ManifestAuthenticityResult Authenticity { get; init; }
    public ClientManifest? Manifest { get; init; }

    /// <summary>
    /// Both parts are required: a trusted authenticity result with a null Manifest still reports
    /// failure, and so does a loaded manifest that is not trusted.
    /// </summary>
    public bool Success => Authenticity.IsTrusted && Manifest is not null;
}

public sealed class ChannelManifestFetchResult
{
    public bool Success { get; init; }
    public bool WroteRootPair { get; init; }
    public string Summary { get; init; } = string.Empty;
}

public interface ICdnObjectUrlResolver
{
    bool TryResolve(
        ClientManifest manifest,
        ManifestFileEntry entry,
        UpdateChannelOptions options,
        out Uri? uri,
        out string? error);
}

public interface IClientIntegrityChecker
{
    ClientIntegrityResult Check(string gameDirectory);
}

public interface IClientRepairService
{
    bool IsRepairRunning { get; }

    /// <summary>
    /// Repair: verify Manifest(+TrustedRoot), then patch missing/corrupt files
    /// from <see cref="UpdateChannelOptions.BaseUrl"/> when configured.
    /// Set <paramref name="deepVerify"/> for a full verification pass.
    /// </summary>
    Task<ClientRepairResult> RepairAsync(
        string installRoot,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool deepVerify = false);
}

public interface IFileHashCache
{
    Task LoadAsync(string installRoot, CancellationToken cancellationToken = default);

    /// <summary>True when <paramref name="sha256"/> can be reused without re-reading the file.</summary>
    bool TryGetValid(string relativePath, long size, long lastWriteUtcTicks, out string? sha256);

    void Set(string relativePath, long size, long lastWriteUtcTicks, string sha256);

    void Remove(string relativePath);

    Task SaveAsync(CancellationToken cancellationToken = default);
}

public interface IFileHasher
{
    Task<string> ComputeSha256HexAsync(
        string absoluteFilePath,
        CancellationToken cancellationToken = default);
}

public interface IGameClientProcessProbe
{
    /// <summary>
    /// True when a game client is running from <paramref name="installRoot"/>.
    /// </summary>
    bool IsClientRunningForInstall(string installRoot);
}

public interface IGameProcessLauncher
{
    int RunningCount { get; }

    bool IsGameRunning { get; }

    event EventHandler? RunningCountChanged;

    event EventHandler? GameExited;

    LaunchResult Start(LaunchRequest request);

    void StopTracking();
}
