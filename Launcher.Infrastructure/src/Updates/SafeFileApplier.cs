/*
 * Moves a downloaded, already verified .partial file into its place under the install root.
 * ApplyAsync rejects paths outside the root, the manifest file and the launcher. It then moves any
 * existing target to a .syvania-bak backup, moves the partial in, checks the installed size,
 * records the file in the hash cache and deletes the backup. A backup left by an earlier
 * interrupted run is held as .syvania-bak.old until this apply succeeds, and is put back if it
 * fails. GetPartialPath gives the staging location shared with the downloaders, and
 * CleanupStaleArtifacts clears leftover partials.
 */
using System.IO;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Updates;

/// <summary>
/// Guarded replace: verify counterpart <c>.syvania-update/&lt;sha&gt;.partial</c> must already be
/// verified by the caller. Ordered file I/O keeps rollback trivial.
/// </summary>
public sealed class SafeFileApplier : ISafeFileApplier
{
    public const string UpdateDirectoryName = ".syvania-update";

    public const string BackupSuffix = ".syvania-bak";

    private readonly IFileHashCache _hashCache;
    private readonly ILogger<SafeFileApplier> _logger;

    public SafeFileApplier(IFileHashCache hashCache, ILogger<SafeFileApplier> logger)
    {
        _hashCache = hashCache;
        _logger = logger;
    }

    /// <summary>
    /// The lowercased hash names the partial, so the same content always stages to the same file,
    /// e.g. hash ABC becomes abc.partial inside the update directory.
    /// </summary>
    public static string GetPartialPath(string installRoot, string sha256)
    {
        return Path.Combine(installRoot, UpdateDirectoryName, sha256.ToLowerInvariant() + ".partial");
    }

    public async Task ApplyAsync(
        string installRoot,
        ManifestFileEntry entry,
        string verifiedPartialPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (!File.Exists(verifiedPartialPath))
        {
            throw new FileNotFoundException("Verified partial is missing.", verifiedPartialPath);
        }

        // TryResolveUnderRoot gives the absolute target and rejects manifest paths that would
        // leave the install root; a null reason gets a generic message.
        if (!ManifestPathSafety.TryResolveUnderRoot(installRoot, entry.Path, out var target, out var reason))
        {
            throw new InvalidOperationException(reason ?? "Path rejected.");
        }

        var fileName = Path.GetFileName(target);
        // The manifest and the launcher executable are never replaced here; the launcher goes
        // through LauncherSelfUpdateService, which moves the running image aside instead.
        if (string.Equals(fileName, "manifest.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, LauncherSelfUpdateService.LauncherFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Refusing to apply protected path '{entry.Path}'.");
        }

        // Also refuses anything tagged launcher, the same tag rule IsLauncherEntry uses, so a
        // launcher entry under another file name is still refused.
        if (entry.Tags.Any(t => string.Equals(t, "launcher", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Refusing launcher-tagged path in Phase 2.8: '{entry.Path}'.");
        }

        var parent = Path.GetDirectoryName(target);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        var bakPath = target + BackupSuffix;
        string? durableOldPath = null;

        // An existing .syvania-bak means an earlier apply stopped before its cleanup. It is
        // renamed so the current target can take the backup slot, e.g. game.dll.syvania-bak
        // becomes game.dll.syvania-bak.old.
        if (File.Exists(bakPath))
        {
            durableOldPath = bakPath + ".old";
            if (File.Exists(durableOldPath))
            {
                File.Delete(durableOldPath);
            }

            File.Move(bakPath, durableOldPath);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An existing target is moved to the backup first and put back if the partial cannot
            // be moved in; a new file needs no backup.
            if (File.Exists(target))
            {
                File.Move(target, bakPath, overwrite: true);

                try
                {
                    File.Move(verifiedPartialPath, target);
                }
                catch
                {
                    TryRestore(bakPath, target);
                    throw;
                }
            }
            else
            {
                File.Move(verifiedPartialPath, target);
            }

            var fi = new FileInfo(target);
            // A size mismatch rolls back: TryRestore deletes the just-installed file and moves the
            // backup back before the exception is thrown.
            if (entry.Size >= 0 && fi.Length != entry.Size)
            {
                TryRestore(bakPath, target);
                throw new InvalidOperationException(
                    $"Installed size mismatch for '{entry.Path}': expected {entry.Size}, got {fi.Length}.");
            }

            // The cache entry is set but not saved here, so the caller must save the cache after
            // applying.
            _hashCache.Set(
                ManifestPathSafety.NormalizeManifestPath(entry.Path),
                fi.Length,
                fi.LastWriteTimeUtc.Ticks,
                entry.Sha256.ToLowerInvariant());

            // Backups are deleted only once the new file is in place and recorded.
            TryDelete(bakPath);
            if (durableOldPath is not null)
            {
                TryDelete(durableOldPath);
            }

            // A cancel at this point still throws, but the new file stays installed and the
            // backups are already gone.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            // Puts the earlier run's backup back under .syvania-bak only when that slot is empty,
            // so a backup of the current target made by this call is never overwritten.
            if (durableOldPath is not null && File.Exists(durableOldPath) && !File.Exists(bakPath))
            {
                try
                {
                    File.Move(durableOldPath, bakPath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to reinstate previous backup for {Path}", entry.Path);
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Removes only top-level *.partial files, leaving subfolders such as the channel staging
    /// folder; any error is logged as a warning rather than thrown.
    /// </summary>
    public void CleanupStaleArtifacts(string installRoot)
    {
        try
        {
            var updateDir = Path.Combine(installRoot, UpdateDirectoryName);
            if (!Directory.Exists(updateDir))
            {
                return;
            }

            foreach (var partial in Directory.EnumerateFiles(updateDir, "*.partial", SearchOption.TopDirectoryOnly))
            {
                TryDelete(partial);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cleanup of stale .partial files failed under {Root}", installRoot);
        }
    }

    /// <summary>
    /// Unlike the delete helpers, this throws when rollback fails, wrapping the cause so the caller
    /// learns the previous file is still under the backup name.
    /// </summary>
    private void TryRestore(string bakPath, string targetPath)
    {
        try
        {
            if (!File.Exists(bakPath))
            {
                return;
            }

            if (File.Exists(targetPath))
            {
                TryDelete(targetPath);
            }

            File.Move(bakPath, targetPath);
            _logger.LogWarning("Restored previous file from backup: {Path}", targetPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rollback from {Bak} to {Target} failed — previous file may remain as .syvania-bak", bakPath, targetPath);
            throw new InvalidOperationException(
                $"Replace failed and rollback could not complete. Previous file kept as '{bakPath}'.", ex);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            /* best effort */
        }
    }
}
