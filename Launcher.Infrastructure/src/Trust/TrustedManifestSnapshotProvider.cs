/*
 * Resolves an install folder's client manifest into a trusted snapshot, and later checks whether
 * that snapshot still matches the disk. ResolveAsync first asks the manifest trust store to
 * recover its active generation. With a generation, it loads that generation's manifest. Without
 * one, it bootstraps from the root manifest.json, either promoting a signed root file or, in Lab
 * mode without required signatures, reading the root file directly. Every path ends in
 * LoadFromAuthoritativePathAsync, which verifies authenticity, parses the JSON, applies channel
 * and schema rules, checks the SHA-256 against the rollback watermark, and records the file's
 * length and write time for the cheap staleness check in IsSnapshotStillCurrentAsync.
 */
using System.Text;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Trust;

public sealed class TrustedManifestSnapshotProvider : ITrustedManifestSnapshotProvider
{
    private readonly IManifestTrustStore _trustStore;
    private readonly IManifestAuthenticityVerifier _authenticity;
    private readonly IManifestValidator _validator;
    /// <summary>
    /// _keys supplies the trust flavor, the signed-manifest requirement and the Lab list of
    /// unsigned channels. It is a separate store from _trustStore, which holds the generations and
    /// the watermark.
    /// </summary>
    private readonly ITrustStore _keys;
    private readonly ILogger<TrustedManifestSnapshotProvider> _logger;

    public TrustedManifestSnapshotProvider(
        IManifestTrustStore trustStore,
        IManifestAuthenticityVerifier authenticity,
        IManifestValidator validator,
        ITrustStore keys,
        ILogger<TrustedManifestSnapshotProvider> logger)
    {
        _trustStore = trustStore;
        _authenticity = authenticity;
        _validator = validator;
        _keys = keys;
        _logger = logger;
    }

    public async Task<TrustedManifestResolveResult> ResolveAsync(string installRoot, CancellationToken cancellationToken = default)
    {
        string root;
        try
        {
            // The path is normalized once, so every later path and the snapshot's InstallRoot use
            // the full form. A malformed path becomes a failure result instead of an exception.
            root = Path.GetFullPath(installRoot);
        }
        catch (Exception ex)
        {
            return Fail("Invalid InstallRoot: " + ex.Message);
        }

        if (!Directory.Exists(root))
            return Fail("InstallRoot folder does not exist.");

        var recover = await _trustStore.RecoverAsync(root, cancellationToken).ConfigureAwait(false);
        // A failed recovery that left no active generation falls back to bootstrapping from the
        // root manifest, passing the recovery summary along as an extra error. A failure that
        // still names a generation is returned as it is and is not bypassed.
        if (!recover.Success && recover.ActiveGeneration is null)
        {
            return await BootstrapFromRootAsync(root, recover.Summary, cancellationToken).ConfigureAwait(false);
        }

        if (!recover.Success)
            return Fail(recover.Summary);

        var gen = recover.ActiveGeneration;
        // A successful recovery with no active generation also bootstraps from the root.
        if (gen is null)
            return await BootstrapFromRootAsync(root, "No active generation after recovery.", cancellationToken).ConfigureAwait(false);

        // Each generation lives in its own gen-N folder under the hidden trust folder; for
        // example, generation 3 reads gen-3/manifest.json there.
        var manifestPath = Path.Combine(root, ".syvania-trust", $"gen-{gen.Value}", "manifest.json");
        return await LoadFromAuthoritativePathAsync(root, manifestPath, gen.Value, labFallback: false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false whenever the snapshot should be resolved again: the active generation changed,
    /// the manifest file is gone, or its length or write time differs. It only reads the generation
    /// and stats the file, without repeating signature verification.
    /// </summary>
    public async Task<bool> IsSnapshotStillCurrentAsync(TrustedManifestSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Trusted Lab path: manifest at install root only, no .syvania-trust generation.
        // Long-running loops (update plan/apply) call this API; absent generation must not hard-fail.
        if (snapshot.IsLabRootFallback || snapshot.Generation is null)
        {
            // For a root-fallback snapshot, any active generation now present outranks it, so the
            // snapshot is treated as stale.
            var activeGen = await _trustStore.TryReadActiveGenerationAsync(snapshot.InstallRoot, cancellationToken).ConfigureAwait(false);
            if (activeGen is not null)
                return false; // Root fallback must not shadow a promoted generation.

            return ManifestFileMatchesSnapshotMetadata(snapshot);
        }

        var gen = await _trustStore.TryReadActiveGenerationAsync(snapshot.InstallRoot, cancellationToken).ConfigureAwait(false);
        // This compares nullable ints, so an active generation that has disappeared also counts as
        // a mismatch.
        if (gen != snapshot.Generation)
            return false;

        return ManifestFileMatchesSnapshotMetadata(snapshot);
    }

    /// <summary>
    /// A zero in either recorded field disables that check, because LoadFromAuthoritativePathAsync
    /// leaves ticks at 0 when file metadata could not be read. For example, a snapshot with length
    /// 2048 and ticks 0 is current as long as the file exists and is still 2048 bytes.
    /// </summary>
    private static bool ManifestFileMatchesSnapshotMetadata(TrustedManifestSnapshot snapshot)
    {
        var mp = snapshot.ManifestFilePath;
        if (!File.Exists(mp))
            return false;

        var fi = new FileInfo(mp);
        if (snapshot.ManifestByteLength > 0 && fi.Length != snapshot.ManifestByteLength)
            return false;
        if (snapshot.ManifestLastWriteUtcTicks > 0 && fi.LastWriteTimeUtc.Ticks != snapshot.ManifestLastWriteUtcTicks)
            return false;

        return true;
    }

    /// <summary>
    /// priorSummary carries the reason recovery gave no generation and is attached to every failure
    /// returned here.
    /// </summary>
    private async Task<TrustedManifestResolveResult> BootstrapFromRootAsync(string root, string priorSummary, CancellationToken cancellationToken)
    {
        var rootManifest = Path.Combine(root, "manifest.json");
        var rootSig = rootManifest + ".sig";
        if (!File.Exists(rootManifest))
        {
            return Fail(
                "No trusted Manifest generation and no root manifest.json. Install or restore the client Manifest.",
                priorSummary);
        }

        // Promotion is attempted only when a .sig file sits next to the root manifest. On success,
        // loading continues from the newly active generation copy, not from the root file.
        if (File.Exists(rootSig))
        {
            var bytes = await File.ReadAllBytesAsync(rootManifest, cancellationToken).ConfigureAwait(false);
            var sig = await File.ReadAllTextAsync(rootSig, cancellationToken).ConfigureAwait(false);
            var promote = await _trustStore.TryPromoteAsync(root, bytes, sig, cancellationToken).ConfigureAwait(false);
            if (promote.Success && promote.ActiveGeneration is { } g)
            {
                var activePath = Path.Combine(root, ".syvania-trust", $"gen-{g}", "manifest.json");
                return await LoadFromAuthoritativePathAsync(root, activePath, g, labFallback: false, cancellationToken)
                    .ConfigureAwait(false);
            }

            // In PublicRelease, or when signatures are required, a failed promotion is final.
            // Otherwise it falls through to the Lab unsigned root fallback below.
            if (_keys.Flavor == UpdateTrustFlavor.PublicRelease || _keys.RequireSignedManifest)
            {
                return Fail(
                    promote.Summary.Length > 0 ? promote.Summary : "Signed root Manifest could not be promoted into trusted generation.",
                    priorSummary);
            }
        }

        if (_keys.Flavor == UpdateTrustFlavor.Lab && !_keys.RequireSignedManifest)
        {
            return await LoadFromAuthoritativePathAsync(root, rootManifest, null, labFallback: true, cancellationToken)
                .ConfigureAwait(false);
        }

        // Reached when the root manifest may not be used unsigned and no promotion succeeded,
        // including when there is no .sig at all.
        return Fail(
            "PublicRelease requires a trusted signed Manifest generation. Root mirrors are not trust anchors.",
            priorSummary);
    }

    /// <summary>
    /// generation is null and labFallback is true only for the Lab root fallback. Every other
    /// caller passes a generation number.
    /// </summary>
    private async Task<TrustedManifestResolveResult> LoadFromAuthoritativePathAsync(
        string root,
        string manifestPath,
        int? generation,
        bool labFallback,
        CancellationToken cancellationToken)
    {
        var auth = await _authenticity.VerifyFilePairAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        if (!auth.IsTrusted || auth.ManifestUtf8Bytes is null)
            return Fail(auth.Summary);

        // Generation files must have passed signature verification. The unsigned Lab route is
        // accepted only for the root fallback, and never in PublicRelease.
        if (!labFallback && auth.UsedUnsignedLabPath)
            return Fail("Authoritative generation must not use unsigned Lab shortcut.");

        if (_keys.Flavor == UpdateTrustFlavor.PublicRelease && auth.UsedUnsignedLabPath)
            return Fail("PublicRelease cannot accept an unsigned Manifest.");

        ClientManifest manifest;
        try
        {
            manifest = System.Text.Json.JsonSerializer.Deserialize<ClientManifest>(
                           Encoding.UTF8.GetString(auth.ManifestUtf8Bytes),
                           ManifestJsonOptions.Create())
                       ?? throw new InvalidDataException("null");
        }
        catch (Exception ex)
        {
            return Fail("Trusted Manifest JSON parse failed: " + ex.Message);
        }

        // An unsigned manifest must declare a channel from the Lab allow list. The channel is
        // trimmed and compared case-insensitively, so " beta " matches a listed "Beta", and a
        // missing channel compares as an empty string.
        if (auth.UsedUnsignedLabPath)
        {
            var channel = manifest.Channel?.Trim() ?? string.Empty;
            var allowed = _keys.AllowUnsignedChannels.Any(c => string.Equals(c, channel, StringComparison.OrdinalIgnoreCase));
            if (!allowed)
                return Fail($"Unsigned Manifest channel '{channel}' is not permitted by Lab TrustStore.");
        }

        var validation = _validator.Validate(manifest, root);
        if (!validation.IsValid)
            return Fail("Trusted Manifest failed schema/policy validation.", validation.Errors.ToArray());

        // The hash is lowercase hex of the exact verified bytes. The same value is compared with
        // the watermark and stored in the snapshot.
        var hash = Sha256Hex(auth.ManifestUtf8Bytes);
        AcceptedWatermark? watermark = null;
        // Rollback protection: the stored watermark must name exactly this manifest hash, and a
        // missing watermark also fails. The root fallback has no watermark and skips this check.
        if (!labFallback)
        {
            watermark = await _trustStore.TryReadWatermarkAsync(root, cancellationToken).ConfigureAwait(false);
            if (watermark is null || !string.Equals(watermark.ManifestSha256, hash, StringComparison.OrdinalIgnoreCase))
                return Fail("Rollback watermark does not match active trusted Manifest.");
        }

        // Length defaults to the verified byte count and ticks to 0. When the file can be stat'ed,
        // both take the on-disk values that IsSnapshotStillCurrentAsync compares later.
        long len = auth.ManifestUtf8Bytes.Length;
        long ticks = 0;
        try
        {
            var fi = new FileInfo(manifestPath);
            if (fi.Exists)
            {
                len = fi.Length;
                ticks = fi.LastWriteTimeUtc.Ticks;
            }
        }
        catch
        {
            // best-effort metadata only
        }

        _logger.LogInformation(
            "Trusted Manifest snapshot ready. gen={Gen} labFallback={Lab} version={Version} channel={Channel}",
            generation, labFallback, manifest.ClientVersion, manifest.Channel);

        return new TrustedManifestResolveResult
        {
            Snapshot = new TrustedManifestSnapshot
            {
                Manifest = manifest,
                InstallRoot = root,
                ManifestFilePath = manifestPath,
                ManifestSha256 = hash,
                Generation = generation,
                ManifestByteLength = len,
                ManifestLastWriteUtcTicks = ticks,
                IsLabRootFallback = labFallback,
                Watermark = watermark,
                Summary = labFallback
                    ? $"Lab unsigned Manifest fallback (v{manifest.ClientVersion})."
                    : $"Trusted generation {generation} (v{manifest.ClientVersion}).",
            },
            Summary = "OK",
        };
    }

    /// <summary>
    /// The summary is always the first error, followed by the extra messages with duplicates
    /// removed; for example, Fail("A", "B", "A") yields the errors A and B.
    /// </summary>
    private static TrustedManifestResolveResult Fail(string summary, params string[] extra) =>
        new()
        {
            Summary = summary,
            Errors = extra.Length > 0 ? extra.Prepend(summary).Distinct().ToList() : new List<string> { summary },
        };

    private static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
}
