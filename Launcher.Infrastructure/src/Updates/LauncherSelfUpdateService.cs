/*
 * Replaces the launcher executable. TryUpdateAsync resolves the entry's object URL and downloads
 * it into a hash-named .partial file under the update directory. It checks the file's length and
 * SHA-256 against the manifest entry, moves the current executable aside to a .old backup, and
 * moves the download into its place. It then records the new file in the hash cache and reports
 * that a restart is needed, after which the caller uses TryRelaunch to start the new image and
 * exits. CleanupStaleBackup removes the .old file left by an earlier swap once the old image no
 * longer holds it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Updates;

/// <summary>
/// Atomic launcher binary swap: stage -> verify -> move existing to SyvaNiaLauncher.exe.old ->
/// move new SyvaNiaLauncher.exe. Cannot overwrite self while running (Windows locks the image) so
/// the swap happens BEFORE relaunching the new image.
/// </summary>
public sealed class LauncherSelfUpdateService : ILauncherSelfUpdateService
{
    public const string LauncherFileName = "SyvaNiaLauncher.exe";
    public const string BackupSuffix = ".old";

    private readonly ICdnObjectUrlResolver _urlResolver;
    private readonly IManifestObjectDownloader _downloader;
    private readonly IFileHasher _hasher;
    private readonly IFileHashCache _hashCache;
    private readonly ILogger<LauncherSelfUpdateService> _logger;

    public LauncherSelfUpdateService(
        ICdnObjectUrlResolver urlResolver,
        IManifestObjectDownloader downloader,
        IFileHasher hasher,
        IFileHashCache hashCache,
        ILogger<LauncherSelfUpdateService> logger)
    {
        _urlResolver = urlResolver;
        _downloader = downloader;
        _hasher = hasher;
        _hashCache = hashCache;
        _logger = logger;
    }

    /// <summary>
    /// The backup is the image that was running during the swap, so deleting it can fail while that
    /// process is still alive; any error is swallowed and logged at debug level, so a later call
    /// can simply try again.
    /// </summary>
    public void CleanupStaleBackup(string installRoot)
    {
        try
        {
            var staleBackup = Path.Combine(Path.GetFullPath(installRoot), LauncherFileName + BackupSuffix);
            if (File.Exists(staleBackup))
            {
                File.Delete(staleBackup);
                _logger.LogInformation("Removed stale launcher backup {Path}", staleBackup);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete launcher .old backup (may still be locked)");
        }
    }

    /// <summary>
    /// Expected failures come back as a failed result rather than an exception: a wrong entry, an
    /// unresolved URL, a failed download, a size or hash mismatch, or a failed move. Null
    /// arguments, hashing errors and hash-cache errors still throw.
    /// </summary>
    public async Task<LauncherSelfUpdateResult> TryUpdateAsync(
        string installRoot,
        ClientManifest manifest,
        ManifestFileEntry launcherEntry,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(launcherEntry);

        var root = Path.GetFullPath(installRoot);
        // The normalised relative path is used both to recognise the entry and as the hash-cache
        // key, matching the key shape SafeFileApplier writes for other files.
        var relPath = ManifestPathSafety.NormalizeManifestPath(launcherEntry.Path);
        if (!IsLauncherEntry(relPath, launcherEntry))
        {
            return Fail("Not a launcher Manifest entry.");
        }

        // objectUrl is only set when TryResolve returns true, which is why it is dereferenced with
        // ! below.
        if (!_urlResolver.TryResolve(manifest, launcherEntry, options, out var objectUrl, out var urlReason))
        {
            return Fail($"Launcher update URL: {urlReason}");
        }

        // Download & verify into a .partial under .syvania-update. Reuses existing verify/apply infra.
        progress?.Report(new ClientRepairProgress
        {
            Phase = ClientRepairPhase.UpdatingLauncher,
            CurrentPath = relPath,
            Message = "Downloading launcher update…"
        });

        // The partial name comes from the expected hash, e.g. a Sha256 of AB12… stages to
        // .syvania-update/ab12….partial under the root, so a repeated attempt for the same build
        // reuses and overwrites the same file.
        var partialPath = SafeFileApplier.GetPartialPath(root, launcherEntry.Sha256);
        // GetPartialPath always includes the update directory, so GetDirectoryName is never null
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);

        try
        {
            await _downloader.DownloadAsync(
                objectUrl!,
                partialPath,
                launcherEntry.Size,
                progress,
                relPath,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches every exception type, so even a cancellation becomes a failed result; the
            // extra delete covers anything the downloader left behind.
            TryDelete(partialPath);
            return Fail($"Launcher download failed: {ex.Message}");
        }

        progress?.Report(new ClientRepairProgress
        {
            Phase = ClientRepairPhase.VerifyingFile,
            CurrentPath = relPath,
            Message = "Verifying launcher update…"
        });

        if (!File.Exists(partialPath))
        {
            return Fail("Launcher partial missing after download.");
        }

        var fi = new FileInfo(partialPath);
        // A negative Size skips the length check, but the hash check below still runs.
        if (launcherEntry.Size >= 0 && fi.Length != launcherEntry.Size)
        {
            TryDelete(partialPath);
            return Fail($"Launcher size mismatch (expected {launcherEntry.Size}, got {fi.Length}).");
        }

        var sha = await _hasher.ComputeSha256HexAsync(partialPath, cancellationToken).ConfigureAwait(false);
        // Compared ignoring case, so upper- or lower-case hex in the manifest both match the
        // computed hash.
        if (!string.Equals(sha, launcherEntry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(partialPath);
            return Fail("Launcher SHA-256 mismatch after download — not applied.");
        }

        // Atomic replace: existing -> .old, new -> SyvaNiaLauncher.exe.
        progress?.Report(new ClientRepairProgress
        {
            Phase = ClientRepairPhase.ApplyingFile,
            CurrentPath = relPath,
            Message = "Applying launcher update…"
        });

        var target = Path.Combine(root, LauncherFileName);
        var backup = target + BackupSuffix;
        try
        {
            // Clears a leftover .old first; if it is locked, TryDelete swallows the error and the
            // overwrite move below either replaces it or throws into the restore path.
            if (File.Exists(backup))
            {
                TryDelete(backup);
            }

            if (File.Exists(target))
            {
                // On Windows a running executable can be renamed even though it cannot be
                // overwritten, which is what lets the swap happen while this process is still
                // running.
                File.Move(target, backup, overwrite: true);
            }

            // No overwrite flag is needed because the target was just moved away; any file that
            // appears here in the meantime makes the move throw and triggers the restore below.
            File.Move(partialPath, target);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to replace launcher binary");
            // Best-effort restore.
            if (!File.Exists(target) && File.Exists(backup))
            {
                try { File.Move(backup, target); } catch { /* best effort */ }
            }

            TryDelete(partialPath);
            return Fail($"Could not replace launcher: {ex.Message}");
        }

        var newInfo = new FileInfo(target);
        // Stores the installed length and last-write ticks with the lowercased manifest hash under
        // the normalised path, then saves the cache at once.
        _hashCache.Set(relPath, newInfo.Length, newInfo.LastWriteTimeUtc.Ticks, launcherEntry.Sha256.ToLowerInvariant());
        await _hashCache.SaveAsync(cancellationToken).ConfigureAwait(false);

        // Logs only the first 12 hex characters of the verified hash.
        _logger.LogInformation("Launcher self-update applied at {Path} sha={Sha}", target, launcherEntry.Sha256[..12]);
        return new LauncherSelfUpdateResult
        {
            Success = true,
            RequiresRestart = true,
            NewExePath = target,
            Summary = "Launcher updated — restarting to apply the new version."
        };
    }

    /// <summary>True when a Manifest entry represents the launcher binary itself (by path or 'launcher' tag).</summary>
    public static bool IsLauncherEntry(string relativePath, ManifestFileEntry entry)
    {
        // Matches on the final file name only, so the launcher name inside any subfolder also
        // counts as a launcher entry.
        if (string.Equals(Path.GetFileName(relativePath), LauncherFileName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Otherwise any tag equal to "launcher", ignoring case, marks the entry.
        return entry.Tags.Any(t => string.Equals(t, "launcher", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts the new launcher image and lets the caller exit. Side-effectful — kept small.
    /// Returns false when relaunch can't start, so the user keeps the running image.
    /// </summary>
    public bool TryRelaunch(string exePath, out string? error)
    {
        error = null;
        try
        {
            // Falls back to the current directory when exePath has no directory part, such as a
            // bare file name.
            var workDir = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
            // UseShellExecute starts the new image through the shell as a separate process; the
            // returned Process is neither kept nor waited on.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = workDir,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Failures never ask for a restart and carry no executable path.
    /// </summary>
    private static LauncherSelfUpdateResult Fail(string summary) => new()
    {
        Success = false,
        RequiresRestart = false,
        Summary = summary
    };

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort */ }
    }
}
