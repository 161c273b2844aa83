/*
 * Repairs and updates the client from the update channel, one repair at a time. RepairAsync clears
 * stale partials, fetches the channel's signed Manifest pair and promotes it into the trust store,
 * then verifies the install. Each missing, modified or unreadable file is downloaded into its
 * hash-named partial, checked for size and SHA-256 (a partial that fails is deleted, never
 * applied) and applied safely; the launcher's own file goes last, through the self-update, and a
 * swap ends the repair with a restart. A final verify that re-hashes the repaired files decides
 * the result. Cancellation throws OperationCanceledException and leaves no partial behind.
 */
using System.Collections.Concurrent;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Infrastructure.Trust;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Updates;

/// <summary>
/// The eleven collaborators come in through the constructor and are only stored; the one piece of
/// mutable state is the running flag, so calls on one instance coordinate only through it.
/// </summary>
public sealed class ClientRepairService : IClientRepairService
{
    private readonly IUpdateChannelManifestFetcher _fetcher;
    private readonly IManifestTrustStore _manifestTrustStore;
    private readonly ILocalManifestVerifier _verifier;
    private readonly ITrustedManifestSnapshotProvider _snapshotProvider;
    private readonly ICdnObjectUrlResolver _urlResolver;
    private readonly IManifestObjectDownloader _downloader;
    private readonly IFileHasher _hasher;
    private readonly IFileHashCache _hashCache;
    private readonly ISafeFileApplier _applier;
    private readonly ILauncherSelfUpdateService _launcherSelfUpdate;
    private readonly ILogger<ClientRepairService> _logger;
    /// <summary>
    /// 0 when idle and 1 while a repair runs; only RepairAsync changes it, with an atomic set on
    /// entry and a reset in its finally block.
    /// </summary>
    private int _running;

    public ClientRepairService(
        IUpdateChannelManifestFetcher fetcher,
        IManifestTrustStore manifestTrustStore,
        ILocalManifestVerifier verifier,
        ITrustedManifestSnapshotProvider snapshotProvider,
        ICdnObjectUrlResolver urlResolver,
        IManifestObjectDownloader downloader,
        IFileHasher hasher,
        IFileHashCache hashCache,
        ISafeFileApplier applier,
        ILauncherSelfUpdateService launcherSelfUpdate,
        ILogger<ClientRepairService> logger)
    {
        _fetcher = fetcher;
        _manifestTrustStore = manifestTrustStore;
        _verifier = verifier;
        _snapshotProvider = snapshotProvider;
        _urlResolver = urlResolver;
        _downloader = downloader;
        _hasher = hasher;
        _hashCache = hashCache;
        _applier = applier;
        _launcherSelfUpdate = launcherSelfUpdate;
        _logger = logger;
    }

    /// <summary>
    /// A volatile read, so a caller on another thread sees the value RepairAsync last wrote.
    /// </summary>
    public bool IsRepairRunning => Volatile.Read(ref _running) == 1;

    public async Task<ClientRepairResult> RepairAsync(
        string installRoot,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool deepVerify = false)
    {
        // Atomically moves the flag from 0 to 1; if another repair already holds it, this call
        // returns a failed result at once. The check sits before the try, so a refused call never
        // reaches the finally that would clear the running repair's flag.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return Failed("A client repair is already running.");
        }

        // Resolved once, so cleanup, fetch, verify and apply all work on the same absolute root
        // even when the caller passed a relative path.
        var root = Path.GetFullPath(installRoot);
        try
        {
            return await RepairCoreAsync(root, options, progress, cancellationToken, deepVerify).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // RepairFileAsync lets cancellation pass without deleting its partial, so the partial
            // of an interrupted download is removed here before the exception is rethrown.
            _applier.CleanupStaleArtifacts(root);
            _logger.LogInformation("Client repair cancelled for {Root}", root);
            throw;
        }
        finally
        {
            // Cleared on every exit, whether a result or an exception, so the next RepairAsync can
            // run.
            Volatile.Write(ref _running, 0);
        }
    }

    private async Task<ClientRepairResult> RepairCoreAsync(
        string root,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress,
        CancellationToken cancellationToken,
        bool deepVerify)
    {
        progress?.Report(new ClientRepairProgress { Phase = ClientRepairPhase.Checking, Message = "Checking client files…" });
        // Leftovers of an earlier interrupted run are removed before any new download starts.
        _applier.CleanupStaleArtifacts(root);

        // With no channel configured, the fetch and the promotion are skipped and the repair works
        // from the Manifest already accepted in the install.
        if (!string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            var fetch = await _fetcher.TryFetchAndInstallRootPairAsync(root, options, cancellationToken).ConfigureAwait(false);
            // The fetcher reports a cancelled download as a failed fetch.
            cancellationToken.ThrowIfCancellationRequested();
            // Fetch and promotion failures end the repair before any client file is verified or
            // touched.
            if (!fetch.Success)
            {
                return Failed(fetch.Summary);
            }

            // Without this promotion the next recovery would copy the older active generation
            // back over the fetched pair.
            var bytes = await File.ReadAllBytesAsync(Path.Combine(root, ManifestTrustStore.ManifestFileName), cancellationToken).ConfigureAwait(false);
            var envelope = await File.ReadAllTextAsync(Path.Combine(root, ManifestTrustStore.SignatureFileName), cancellationToken).ConfigureAwait(false);
            // Promotion gets the exact Manifest bytes and signature envelope the fetcher just
            // wrote, read back from the install root.
            var promote = await _manifestTrustStore.TryPromoteAsync(root, bytes, envelope, cancellationToken).ConfigureAwait(false);
            if (!promote.Success)
            {
                return Failed(promote.Summary);
            }
        }

        // deepVerify is passed on as forceFullHash; this one pass both checks Manifest trust and
        // lists each file's status.
        var verify = await VerifyAsync(root, cancellationToken, forceFullHash: deepVerify).ConfigureAwait(false);
        // A trust failure leaves no Manifest to repair against, so nothing is downloaded; the
        // trust-specific summary is used when present.
        if (!verify.TrustOk)
        {
            return Failed(verify.TrustSummary ?? verify.Summary, verify);
        }

        // Every status other than Valid counts as broken, so missing, modified and unreadable
        // files all take the same repair path.
        var broken = verify.Files.Where(f => f.Status != ManifestFileVerifyStatus.Valid).Select(f => f.Path).ToList();
        // Nothing broken gives UpToDate with no snapshot lookup and no download, which is why a
        // second repair right after a successful one makes no object requests.
        if (broken.Count == 0)
        {
            return new ClientRepairResult
            {
                Phase = ClientRepairPhase.UpToDate,
                Summary = verify.Summary,
                CanStart = verify.CanStart,
                FinalVerification = verify,
            };
        }

        // The entries, with their sizes and hashes, come from the trusted snapshot, not from the
        // verify result.
        var resolve = await _snapshotProvider.ResolveAsync(root, cancellationToken).ConfigureAwait(false);
        if (resolve.Snapshot is null)
        {
            return Failed(resolve.Summary, verify);
        }

        var manifest = resolve.Snapshot.Manifest;
        // Entries are matched by normalised path without regard to case; entries whose path is not
        // in this set are left alone.
        var brokenSet = broken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = manifest.Files
            .Where(e => brokenSet.Contains(ManifestPathSafety.NormalizeManifestPath(e.Path)))
            .ToList();
        // The launcher's own entry is kept out of the parallel loop because replacing it goes
        // through the self-update and may end the repair.
        var launcherEntries = entries
            .Where(e => LauncherSelfUpdateService.IsLauncherEntry(ManifestPathSafety.NormalizeManifestPath(e.Path), e))
            .ToList();
        var fileEntries = entries.Except(launcherEntries).ToList();

        // Parallel workers add to this at the same time, and the launcher loop adds to it
        // afterwards.
        var failures = new ConcurrentBag<string>();
        var completed = 0;
        // FilesTotal counts ordinary and launcher entries alike, and the counter is shared through
        // Interlocked. Example: two broken data files and a broken launcher give 1 of 3 and 2 of 3
        // from the workers, then 3 of 3 after the self-update.
        void ReportFileDone() => progress?.Report(new ClientRepairProgress
        {
            Phase = ClientRepairPhase.Downloading,
            FilesTotal = entries.Count,
            FilesCompleted = Interlocked.Increment(ref completed),
        });

        // The first report has nothing completed yet, so a listener learns the total before any
        // file finishes.
        progress?.Report(new ClientRepairProgress { Phase = ClientRepairPhase.Downloading, FilesTotal = entries.Count });

        // Entries with the same content share one partial path, so they are repaired one after
        // the other within their group.
        await Parallel.ForEachAsync(
            fileEntries.GroupBy(e => e.Sha256.ToLowerInvariant()),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxParallelDownloads), CancellationToken = cancellationToken },
            async (group, ct) =>
            {
                // Example: two entries whose hashes differ only in letter case land in one group
                // and run in turn. Different groups still run in parallel, up to
                // MaxParallelDownloads, and with at least one worker even when that option is 0 or
                // negative.
                foreach (var entry in group)
                {
                    // A file's failure comes back as text instead of an exception, so one bad file
                    // does not stop the others; cancellation still escapes and stops the whole
                    // loop.
                    var failure = await RepairFileAsync(root, manifest, entry, options, progress, ct).ConfigureAwait(false);
                    if (failure is not null)
                    {
                        failures.Add(failure);
                    }

                    // A file counts as done whether or not it was applied.
                    ReportFileDone();
                }
            }).ConfigureAwait(false);

        // The hash cache is written once, after all ordinary files rather than after each one, and
        // with the caller's token, so a cancel here also throws.
        await _hashCache.SaveAsync(cancellationToken).ConfigureAwait(false);

        // Launcher entries run one by one, and only after every ordinary file has been handled, so
        // a restart never cuts a data-file repair short.
        foreach (var entry in launcherEntries)
        {
            var update = await _launcherSelfUpdate
                .TryUpdateAsync(root, manifest, entry, options, progress, cancellationToken)
                .ConfigureAwait(false);
            // The self-update reports a cancelled download as a failed update.
            cancellationToken.ThrowIfCancellationRequested();
            ReportFileDone();
            // A swap that needs a restart returns at once: later launcher entries, the final
            // verify and the failure list are skipped, and the result carries no
            // FinalVerification.
            if (update.Success && update.RequiresRestart)
            {
                return new ClientRepairResult
                {
                    Phase = ClientRepairPhase.RestartRequired,
                    Summary = update.Summary,
                    RequiresLauncherRestart = true,
                    NewLauncherPath = update.NewExePath,
                };
            }

            // A self-update that succeeds without needing a restart adds nothing, and the loop
            // goes on.
            if (!update.Success)
            {
                failures.Add($"{ManifestPathSafety.NormalizeManifestPath(entry.Path)}: {update.Summary}");
            }
        }

        progress?.Report(new ClientRepairProgress { Phase = ClientRepairPhase.Verifying, Message = "Verifying repaired files…" });
        // forceHashPaths makes the verifier hash the broken paths again, so each file written
        // during this repair is checked against the Manifest.
        var final = await VerifyAsync(root, cancellationToken, forceHashPaths: brokenSet).ConfigureAwait(false);
        // Failures are sorted in ordinal order, so the summary reads the same whatever order the
        // parallel workers finished in.
        var unrepaired = failures.Count == 0 ? string.Empty : " Not repaired: " + string.Join("; ", failures.OrderBy(f => f, StringComparer.Ordinal));
        _logger.LogInformation(
            "Client repair finished for {Root}: files={Count} failures={Failures} canStart={CanStart}",
            root, entries.Count, failures.Count, final.CanStart);

        // The phase follows the final verify, not the failure count, so failures with CanStart
        // true still give Complete with the failures listed. Example: 3 entries with 1 failure and
        // CanStart true give "Repaired 2 of 3 file(s). ", then the verify summary, then " Not
        // repaired: …".
        return new ClientRepairResult
        {
            Phase = final.CanStart ? ClientRepairPhase.Complete : ClientRepairPhase.Failed,
            Summary = (final.CanStart ? $"Repaired {entries.Count - failures.Count} of {entries.Count} file(s). " : string.Empty) + final.Summary + unrepaired,
            CanStart = final.CanStart,
            FinalVerification = final,
        };
    }

    /// <summary>
    /// Downloads, checks and applies one file. Returns null when it was applied, or the reason it
    /// was not; cancellation is thrown.
    /// </summary>
    private async Task<string?> RepairFileAsync(
        string root,
        ClientManifest manifest,
        ManifestFileEntry entry,
        UpdateChannelOptions options,
        IProgress<ClientRepairProgress>? progress,
        CancellationToken cancellationToken)
    {
        var rel = ManifestPathSafety.NormalizeManifestPath(entry.Path);
        // A refused URL returns before any partial path is made, so there is nothing to delete.
        if (!_urlResolver.TryResolve(manifest, entry, options, out var uri, out var urlError))
        {
            return $"{rel}: {urlError}";
        }

        // The partial path depends only on the root and the entry's hash, which is why the caller
        // groups entries that share a hash.
        var partial = SafeFileApplier.GetPartialPath(root, entry.Sha256);
        try
        {
            await _downloader.DownloadAsync(uri!, partial, entry.Size, progress, rel, cancellationToken).ConfigureAwait(false);

            progress?.Report(new ClientRepairProgress { Phase = ClientRepairPhase.VerifyingFile, CurrentPath = rel, Message = rel });
            // The cheap size check comes first, and || skips hashing when the length already
            // differs; the hex comparison ignores case.
            if (new FileInfo(partial).Length != entry.Size ||
                !string.Equals(
                    await _hasher.ComputeSha256HexAsync(partial, cancellationToken).ConfigureAwait(false),
                    entry.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                // The mismatched bytes are deleted here so they never reach ApplyAsync; the
                // installed file keeps its old content.
                File.Delete(partial);
                return $"{rel}: downloaded file does not match the Manifest size and SHA-256.";
            }

            progress?.Report(new ClientRepairProgress { Phase = ClientRepairPhase.ApplyingFile, CurrentPath = rel, Message = rel });
            // Only a partial that passed both the size check and the hash check gets this far.
            await _applier.ApplyAsync(root, entry, partial, cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is left out of this catch, so it travels up to
            // RepairAsync, whose cleanup removes the partial.
            _logger.LogWarning(ex, "Repair of {Path} failed", rel);
            // The exception may come before the downloader created the partial, hence the
            // existence check.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }

            // The exception message, prefixed with the file's path, becomes that file's line in
            // the "Not repaired" list.
            return $"{rel}: {ex.Message}";
        }
    }

    /// <summary>Runs the verifier and turns its cancelled result back into the cancellation it was.</summary>
    private async Task<ManifestVerificationResult> VerifyAsync(
        string root,
        CancellationToken cancellationToken,
        bool forceFullHash = false,
        IReadOnlySet<string>? forceHashPaths = null)
    {
        var result = await _verifier.VerifyAsync(root, null, cancellationToken, forceFullHash, forceHashPaths).ConfigureAwait(false);
        // Without this check a cancelled verify would be read as a real result, for example as
        // broken files or a failed final state.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Every failure result has CanStart false; a verification is attached only when one already
    /// ran.
    /// </summary>
    private static ClientRepairResult Failed(string summary, ManifestVerificationResult? verification = null) => new()
    {
        Phase = ClientRepairPhase.Failed,
        Summary = summary,
        CanStart = false,
        FinalVerification = verification,
    };
}
