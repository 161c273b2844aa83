/*
 * Checks every file listed in a trusted manifest against its expected size and SHA-256 hash, and
 * decides whether the client may start. VerifyAsync admits one run at a time, then VerifyCoreAsync
 * resolves the trusted snapshot, confirms it is still current, and loads the hash cache. It then
 * checks files in parallel through VerifyOneAsync and saves the cache. The per-file results are
 * tallied into one ManifestVerificationResult whose CanStart depends on the manifest policy and on
 * failures among required files. A cached hash is reused only when the file's size and last-write
 * ticks still match and the cached value equals the expected hash.
 */
using System.Text.Json;
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Manifest;

public sealed class LocalManifestVerifier : ILocalManifestVerifier
{
    public const string ManifestFileName = "manifest.json";

    private readonly ITrustedManifestSnapshotProvider _snapshotProvider;
    private readonly IFileHasher _hasher;
    private readonly IFileHashCache _hashCache;
    private readonly ILogger<LocalManifestVerifier> _logger;
    /// <summary>
    /// One permit that is taken without waiting, so a second call on the same instance while a run
    /// is active gets an "already in progress" result instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalManifestVerifier(
        ITrustedManifestSnapshotProvider snapshotProvider,
        IFileHasher hasher,
        IFileHashCache hashCache,
        ILogger<LocalManifestVerifier> logger)
    {
        _snapshotProvider = snapshotProvider;
        _hasher = hasher;
        _hashCache = hashCache;
        _logger = logger;
    }

    public async Task<ManifestVerificationResult> VerifyAsync(
        string installRoot,
        IProgress<ManifestVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceFullHash = false,
        IReadOnlySet<string>? forceHashPaths = null)
    {
        try
        {
            // A zero timeout makes this a try-acquire; it still throws OperationCanceledException
            // if the token is already cancelled. Both early returns leave this method before the
            // try/finally below, so Release runs only after the permit was actually taken.
            if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                return new ManifestVerificationResult
                {
                    ManifestLoaded = false,
                    ManifestValid = false,
                    TrustOk = false,
                    InstallRoot = installRoot,
                    Summary = "A client verification is already running.",
                    CanStart = false,
                    ValidationErrors = new[] { "Verification already in progress." }
                };
            }
        }
        catch (OperationCanceledException)
        {
            return Cancelled(installRoot, null);
        }

        try
        {
            // Cancellation can surface from the snapshot provider, the cache, or
            // Parallel.ForEachAsync; all of it is turned into a Cancelled result here, and the
            // cache is not saved.
            return await VerifyCoreAsync(installRoot, progress, cancellationToken, forceFullHash, forceHashPaths).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Manifest verification cancelled. InstallRoot={Root}", installRoot);
            return Cancelled(installRoot, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ManifestVerificationResult> VerifyCoreAsync(
        string installRoot,
        IProgress<ManifestVerificationProgress>? progress,
        CancellationToken cancellationToken,
        bool forceFullHash,
        IReadOnlySet<string>? forceHashPaths)
    {
        progress?.Report(new ManifestVerificationProgress { Phase = "trust", CheckedCount = 0, TotalCount = 0 });

        string rootFull;
        try
        {
            // GetFullPath throws for paths it cannot normalise; that becomes a FailRoot result
            // rather than an exception to the caller.
            rootFull = Path.GetFullPath(installRoot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Invalid InstallRoot {Root}", installRoot);
            return FailRoot(installRoot, $"Invalid InstallRoot: {ex.Message}");
        }

        _logger.LogInformation(
            "Trusted Manifest verification starting. InstallRoot={Root} forceFullHash={Force}",
            rootFull, forceFullHash);

        if (!Directory.Exists(rootFull))
        {
            return FailRoot(rootFull, "InstallRoot folder does not exist.");
        }

        progress?.Report(new ManifestVerificationProgress { Phase = "loading", CheckedCount = 0, TotalCount = 0 });

        var resolve = await _snapshotProvider.ResolveAsync(rootFull, cancellationToken).ConfigureAwait(false);
        if (!resolve.Success || resolve.Snapshot is null)
        {
            return new ManifestVerificationResult
            {
                ManifestLoaded = false,
                ManifestValid = false,
                TrustOk = false,
                InstallRoot = rootFull,
                Summary = resolve.Summary,
                TrustSummary = resolve.Summary,
                CanStart = false,
                ValidationErrors = resolve.Errors.Count > 0 ? resolve.Errors : new[] { resolve.Summary }
            };
        }

        var snapshot = resolve.Snapshot;
        var manifest = snapshot.Manifest;
        var manifestPath = snapshot.ManifestFilePath;

        // The snapshot is checked again after resolving, before any hashing, so files are never
        // judged against a trust generation that was replaced in between.
        if (!await _snapshotProvider.IsSnapshotStillCurrentAsync(snapshot, cancellationToken).ConfigureAwait(false))
        {
            return new ManifestVerificationResult
            {
                ManifestLoaded = true,
                ManifestValid = false,
                TrustOk = false,
                InstallRoot = rootFull,
                ManifestPath = manifestPath,
                ManifestVersion = manifest.ClientVersion,
                ManifestChannel = manifest.Channel,
                TrustGeneration = snapshot.Generation,
                TrustSummary = "Trusted Manifest generation changed during verification.",
                Summary = "Trusted Manifest generation changed during verification. Retry.",
                CanStart = false,
                ValidationErrors = new[] { "Generation changed during verification." }
            };
        }

        // The cache must be loaded before the parallel loop reads it, and is saved only after
        // every file is done; worker tasks call TryGetValid, Set and Remove on it concurrently.
        await _hashCache.LoadAsync(rootFull, cancellationToken).ConfigureAwait(false);

        // A policy without RequiredTags falls back to the single tag "required". Matching ignores
        // case, so an entry tagged "Required" counts as required.
        var requiredTags = new HashSet<string>(
            manifest.Policy.RequiredTags ?? new[] { "required" },
            StringComparer.OrdinalIgnoreCase);

        int total = manifest.Files.Count;
        // Each worker writes only its own index, so results keep manifest order whatever order the
        // files finish in, and no lock is needed.
        var results = new ManifestFileVerifyResult[total];
        int checkedCount = 0;
        int cacheHits = 0;
        int hashed = 0;

        progress?.Report(new ManifestVerificationProgress { Phase = "hashing", CheckedCount = 0, TotalCount = total });

        // Worker count follows the processor count but stays between 2 and 8: 1 core gives 2, 4
        // give 4, 16 give 8.
        var degree = Math.Clamp(Environment.ProcessorCount, 2, 8);
        await Parallel.ForEachAsync(Enumerable.Range(0, total), new ParallelOptions
        {
            MaxDegreeOfParallelism = degree,
            CancellationToken = cancellationToken
        }, async (i, ct) =>
        {
            var entry = manifest.Files[i];
            var rel = ManifestPathSafety.NormalizeManifestPath(entry.Path);
            bool isRequired = entry.Tags.Any(t => requiredTags.Contains(t));
            // forceFullHash (manueller Repair) erzwingt Full-Hash für ALLE Dateien.
            bool doForceFull = forceFullHash || (forceHashPaths is not null && forceHashPaths.Contains(rel));
            // The returned flags are exclusive. Missing files, size mismatches and errors raise
            // neither, so cacheHits + hashed can be less than total.
            var (result, cacheHit, wasHashed) = await VerifyOneAsync(rootFull, entry, rel, isRequired, doForceFull, ct).ConfigureAwait(false);
            results[i] = result;
            if (cacheHit) Interlocked.Increment(ref cacheHits);
            else if (wasHashed) Interlocked.Increment(ref hashed);

            int done = Interlocked.Increment(ref checkedCount);
            // Progress is reported every 64th finished file and once at the end; for 130 files,
            // that is at 64, 128 and 130. CurrentPath is the file whose completion reached that
            // count, not the last one in manifest order.
            if (done == total || done % 64 == 0)
            {
                progress?.Report(new ManifestVerificationProgress
                {
                    Phase = "hashing",
                    CheckedCount = done,
                    TotalCount = total,
                    CurrentPath = rel
                });
            }
        }).ConfigureAwait(false);

        // This is not reached when the loop throws on cancellation, so a cancelled run does not
        // save the cache.
        await _hashCache.SaveAsync(cancellationToken).ConfigureAwait(false);

        progress?.Report(new ManifestVerificationProgress { Phase = "done", CheckedCount = total, TotalCount = total });

        int valid = 0, missing = 0, modified = 0, errors = 0;
        foreach (var r in results)
        {
            switch (r.Status)
            {
                case ManifestFileVerifyStatus.Valid: valid++; break;
                case ManifestFileVerifyStatus.Missing: missing++; break;
                case ManifestFileVerifyStatus.Mismatch: modified++; break;
                // Error and any other non-listed status land here.
                default: errors++; break;
            }
        }

        var filesList = results.ToList();
        var requiredProblems = filesList.Where(r => r.IsRequired && r.Status != ManifestFileVerifyStatus.Valid).ToList();
        // Only required files can block a start, and only when the policy enables
        // BlockStartOnMismatch. With blocking off, canStart is true and the summary reads "Client
        // OK" even if files are missing or modified.
        bool canStart = !manifest.Policy.BlockStartOnMismatch || requiredProblems.Count == 0;

        // Hinweis: Bei Hash-/File-Problemen wird der Repair-Hinweis als Summary genutzt —
        // NIE "Client version invalid.".
        var summary = canStart
            ? $"Client OK — {valid}/{total} files valid (v{manifest.ClientVersion}, {snapshot.Summary})."
            : BuildFailureSummary(missing, modified, errors, requiredProblems.Count);

        _logger.LogInformation(
            "Manifest verification finished. version={Version} valid={Valid} missing={Missing} modified={Modified} errors={Errors} canStart={CanStart} gen={Gen} cacheHits={CacheHits} hashed={Hashed} forceFull={Force} forcePathCount={ForcePaths}",
            manifest.ClientVersion, valid, missing, modified, errors, canStart, snapshot.Generation,
            cacheHits, hashed, forceFullHash, forceHashPaths?.Count ?? 0);

        // Reaching this point means the trust and manifest checks passed, so ManifestValid and
        // TrustOk are true even when file checks failed; CanStart carries the file verdict.
        return new ManifestVerificationResult
        {
            ManifestLoaded = true,
            ManifestValid = true,
            TrustOk = true,
            TrustGeneration = snapshot.Generation,
            IsLabTrustFallback = snapshot.IsLabRootFallback,
            TrustSummary = snapshot.Summary,
            ManifestVersion = manifest.ClientVersion,
            ManifestChannel = manifest.Channel,
            InstallRoot = rootFull,
            ManifestPath = manifestPath,
            Summary = summary,
            TotalFiles = total,
            ValidCount = valid,
            MissingCount = missing,
            ModifiedCount = modified,
            ErrorCount = errors,
            Files = filesList,
            CanStart = canStart,
            WasCancelled = false
        };
    }

    /// <summary>
    /// CacheHit and Hashed default to false, so results that neither used the cache nor finished a
    /// hash leave both unset.
    /// </summary>
    private readonly record struct OneFileVerify(ManifestFileVerifyResult Result, bool CacheHit = false, bool Hashed = false);

    private async Task<OneFileVerify> VerifyOneAsync(
        string rootFull,
        ManifestFileEntry entry,
        string rel,
        bool isRequired,
        bool forceFullHash,
        CancellationToken cancellationToken)
    {
        // All hash comparisons below are ordinal, so an actual or cached hash matches only when it
        // is in the same lowercase hex form as this value.
        var expected = entry.Sha256.ToLowerInvariant();
        // An entry whose path cannot be resolved under the install root becomes an Error with the
        // resolver's reason; the file system and cache are not touched.
        if (!ManifestPathSafety.TryResolveUnderRoot(rootFull, rel, out var full, out var reason))
        {
            return new OneFileVerify(new ManifestFileVerifyResult
            {
                Path = rel,
                Status = ManifestFileVerifyStatus.Error,
                Message = reason,
                IsRequired = isRequired,
                ExpectedSize = entry.Size,
                ExpectedSha256 = expected
            });
        }

        try
        {
            if (!File.Exists(full))
            {
                // Dropping the cache row keeps a stale hash from being reused if a file later
                // reappears with the same size and timestamp.
                _hashCache.Remove(rel);
                return new OneFileVerify(new ManifestFileVerifyResult
                {
                    Path = rel,
                    Status = ManifestFileVerifyStatus.Missing,
                    Message = "File is missing.",
                    IsRequired = isRequired,
                    ExpectedSize = entry.Size,
                    ExpectedSha256 = expected
                });
            }

            var info = new FileInfo(full);
            // The size is compared before any hashing, so a wrong-sized file is never read. If the
            // manifest expects 1024 bytes and the file has 1000, it is a Mismatch with no
            // ActualSha256 and counts as neither a cache hit nor hashed.
            if (info.Length != entry.Size)
            {
                _hashCache.Remove(rel);
                return new OneFileVerify(new ManifestFileVerifyResult
                {
                    Path = rel,
                    Status = ManifestFileVerifyStatus.Mismatch,
                    Message = $"Size mismatch (expected {entry.Size}, actual {info.Length}).",
                    IsRequired = isRequired,
                    ExpectedSize = entry.Size,
                    ActualSize = info.Length,
                    ExpectedSha256 = expected
                });
            }

            // Hash-Cache: Size + LastWriteTimeUtc (in Ticks) müssen zur Cache-Zeile
            // passen. forceFullHash umgeht den Cache bewusst (Repair / Vertrauenslücke).
            var mtimeTicks = info.LastWriteTimeUtc.Ticks;
            // A cache row counts only when size and ticks match and the stored hash equals the
            // expected one. A cached hash that differs falls through to a fresh hash instead of
            // reporting a mismatch from the cache.
            if (!forceFullHash && _hashCache.TryGetValid(rel, info.Length, mtimeTicks, out var cached)
                && string.Equals(cached, expected, StringComparison.Ordinal))
            {
                return new OneFileVerify(new ManifestFileVerifyResult
                {
                    Path = rel,
                    Status = ManifestFileVerifyStatus.Valid,
                    IsRequired = isRequired,
                    ExpectedSize = entry.Size,
                    ActualSize = info.Length,
                    ExpectedSha256 = expected,
                    ActualSha256 = cached
                }, CacheHit: true);
            }

            string actual;
            try
            {
                actual = await _hasher.ComputeSha256HexAsync(full, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not reported as an unreadable file.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Hash failed for {Path}", rel);
                return new OneFileVerify(new ManifestFileVerifyResult
                {
                    Path = rel,
                    Status = ManifestFileVerifyStatus.Error,
                    Message = "Cannot read/hash file: " + ex.Message,
                    IsRequired = isRequired,
                    ExpectedSize = entry.Size,
                    ActualSize = info.Length,
                    ExpectedSha256 = expected
                });
            }

            // Nach dem Hash-Lauf erneut stat (mtime kann sich während des Hashens ändern).
            info.Refresh();
            // The hash is cached under the size and timestamp read before hashing, even when it
            // does not match, so a file rewritten while it was hashed has a newer timestamp than
            // its row and is hashed again by the next run. A later run with an unchanged file
            // skips the cache only because the comparison at the cache check fails, and hashes
            // again.
            _hashCache.Set(rel, entry.Size, mtimeTicks, actual);

            // Reaching here means the size matched, so a failure at this point is purely a content
            // difference.
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                return new OneFileVerify(new ManifestFileVerifyResult
                {
                    Path = rel,
                    Status = ManifestFileVerifyStatus.Mismatch,
                    Message = "SHA-256 mismatch.",
                    IsRequired = isRequired,
                    ExpectedSize = entry.Size,
                    ActualSize = info.Length,
                    ExpectedSha256 = expected,
                    ActualSha256 = actual
                }, Hashed: true);
            }

            return new OneFileVerify(new ManifestFileVerifyResult
            {
                Path = rel,
                Status = ManifestFileVerifyStatus.Valid,
                IsRequired = isRequired,
                ExpectedSize = entry.Size,
                ActualSize = info.Length,
                ExpectedSha256 = expected,
                ActualSha256 = actual
            }, Hashed: true);
        }
        catch (OperationCanceledException)
        {
            // Rethrowing lets Parallel.ForEachAsync stop the remaining workers and lets
            // VerifyAsync return its Cancelled result.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures, such as from FileInfo or the cache, become an Error entry with no
            // ActualSize, so one bad file does not abort the whole run.
            _logger.LogWarning(ex, "Verify error for {Path}", rel);
            return new OneFileVerify(new ManifestFileVerifyResult
            {
                Path = rel,
                Status = ManifestFileVerifyStatus.Error,
                Message = ex.Message,
                IsRequired = isRequired,
                ExpectedSize = entry.Size,
                ExpectedSha256 = expected
            });
        }
    }

    /// <summary>
    /// The counts cover all files, while requiredProblems counts only required ones. For example, 2
    /// missing, 1 modified, 0 errors and 3 required failures give "Client not ready (2 missing, 1
    /// modified). 3 required file(s) failed. Use Repair…". The generic text is used only when all
    /// three counts are zero.
    /// </summary>
    private static string BuildFailureSummary(int missing, int modified, int errors, int requiredProblems)
    {
        var parts = new List<string>();
        if (missing > 0) parts.Add($"{missing} missing");
        if (modified > 0) parts.Add($"{modified} modified");
        if (errors > 0) parts.Add($"{errors} errors");
        var details = parts.Count == 0 ? "integrity check failed" : string.Join(", ", parts);
        return $"Client not ready ({details}). {requiredProblems} required file(s) failed. Use Repair to restore missing or modified files.";
    }

    /// <summary>
    /// Used before any manifest is read, so the same message fills Summary, TrustSummary and the
    /// single validation error.
    /// </summary>
    private static ManifestVerificationResult FailRoot(string root, string summary) =>
        new()
        {
            ManifestLoaded = false,
            ManifestValid = false,
            TrustOk = false,
            InstallRoot = root,
            Summary = summary,
            TrustSummary = summary,
            CanStart = false,
            ValidationErrors = new[] { summary }
        };

    /// <summary>
    /// Both callers pass null for the manifest path. WasCancelled is the only flag that tells a
    /// cancelled run apart from a failed one, since CanStart is false in both.
    /// </summary>
    private static ManifestVerificationResult Cancelled(string root, string? manifestPath) =>
        new()
        {
            ManifestLoaded = false,
            ManifestValid = false,
            TrustOk = false,
            InstallRoot = root,
            ManifestPath = manifestPath,
            Summary = "Client verification was cancelled.",
            CanStart = false,
            WasCancelled = true
        };
}
