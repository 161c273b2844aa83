/*
 * Stores signed manifests as numbered gen-N folders under a trust directory, each with the
 * manifest bytes, the signature envelope and, once written and re-verified, a COMPLETE marker.
 * TryPromoteAsync verifies a candidate and asks the watermark comparer whether it may replace the
 * accepted one. It then writes the next generation, switches active.gen, copies the pair into the
 * install root as mirrors, rewrites the watermark and prunes older generations. RecoverAsync
 * removes unfinished generations, settles on a usable active generation, resyncs the mirrors and
 * rebuilds the watermark when it disagrees with that generation. Both methods work through the
 * same on-disk files.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Manifest;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Trust;

/// <inheritdoc />
public sealed class ManifestTrustStore : IManifestTrustStore
{
    /// <summary>
    /// Layout: the trust directory holds active.gen, the watermark file and gen-N subfolders. Each
    /// gen-N holds the manifest, its signature file and the COMPLETE marker. The manifest and
    /// signature names are reused for the mirror copies placed directly in the install root.
    /// </summary>
    public const string TrustDirectoryName = ".syvania-trust";
    public const string ActiveGenFileName = "active.gen";
    public const string WatermarkFileName = "accepted-watermark.json";
    public const string CompleteMarkerName = "COMPLETE";
    public const string ManifestFileName = "manifest.json";
    public const string SignatureFileName = "manifest.json.sig";

    /// <summary>
    /// Used both to write and to read the watermark file, so its camelCase property names
    /// round-trip. Manifest parsing uses ManifestJsonOptions instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IManifestAuthenticityVerifier _authenticity;
    private readonly IWatermarkComparer _comparer;
    private readonly ILogger<ManifestTrustStore> _logger;

    public ManifestTrustStore(
        IManifestAuthenticityVerifier authenticity,
        IWatermarkComparer comparer,
        ILogger<ManifestTrustStore> logger)
    {
        _authenticity = authenticity;
        _comparer = comparer;
        _logger = logger;
    }

    /// <summary>
    /// Resolves installRoot to a full path first, so a relative root is taken against the current
    /// directory and every method builds the same absolute trust path.
    /// </summary>
    public string GetTrustDirectory(string installRoot)
        => Path.Combine(Path.GetFullPath(installRoot), TrustDirectoryName);

    /// <summary>
    /// Returns null when the watermark file is missing or cannot be deserialized. No structural
    /// check is applied here, unlike in RecoverAsync.
    /// </summary>
    public async Task<AcceptedWatermark?> TryReadWatermarkAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(GetTrustDirectory(installRoot), WatermarkFileName);
        return await ReadWatermarkFileAsync(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when active.gen is missing, unreadable, not an integer or below 1.
    /// </summary>
    public async Task<int?> TryReadActiveGenerationAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(GetTrustDirectory(installRoot), ActiveGenFileName);
        return await ReadActiveGenFileAsync(path, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ManifestTrustPromoteResult> TryPromoteAsync(
        string installRoot,
        byte[] manifestUtf8Bytes,
        string signatureEnvelopeJson,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifestUtf8Bytes);
        // A blank envelope is refused before any disk work, while a null byte array throws
        // instead.
        if (string.IsNullOrWhiteSpace(signatureEnvelopeJson))
        {
            return FailPromote(ManifestTrustStoreStatus.RefusedNoAccept, "Signature envelope is required for promote.");
        }

        var root = Path.GetFullPath(installRoot);
        Directory.CreateDirectory(GetTrustDirectory(root));

        var auth = _authenticity.VerifyBytes(manifestUtf8Bytes, signatureEnvelopeJson);
        // The verifier may take the unsigned lab path, but such a manifest never becomes a stored
        // generation; only a fully trusted signature is promoted.
        if (!auth.IsTrusted || auth.UsedUnsignedLabPath)
        {
            return FailPromote(
                ManifestTrustStoreStatus.RefusedNoAccept,
                auth.UsedUnsignedLabPath
                    ? $"Unsigned Lab fixtures cannot be promoted into {TrustDirectoryName} generations."
                    : auth.Summary);
        }

        ClientManifest parsed;
        try
        {
            // Parsing happens only after authenticity succeeds, and any exception, including a
            // null deserialization result, becomes RefusedUnparseable.
            var json = Encoding.UTF8.GetString(manifestUtf8Bytes);
            parsed = JsonSerializer.Deserialize<ClientManifest>(json, ManifestJsonOptions.Create())
                     ?? throw new InvalidDataException("null");
        }
        catch (Exception ex)
        {
            return FailPromote(ManifestTrustStoreStatus.RefusedUnparseable, "Cannot parse Manifest after authenticity: " + ex.Message);
        }

        // This is the lowercase hex SHA-256 of the exact bytes. It is stored in the watermark and
        // lets the comparer tell an identical replay from a different manifest.
        var hash = Sha256Hex(manifestUtf8Bytes);
        var watermark = await TryReadWatermarkAsync(root, cancellationToken).ConfigureAwait(false);
        // The comparer receives the stored watermark, which is null on a first promote, together
        // with the candidate's channel, version, timestamp and hash.
        var cmp = _comparer.Compare(watermark, parsed.Channel, parsed.ClientVersion, parsed.GeneratedUtc, hash);

        // Only Rollback, InvalidInput and Duplicate stop here; every other outcome
        // falls through to writing a new generation.
        switch (cmp)
        {
            case WatermarkCompareOutcome.Rollback:
                return FailPromote(
                    ManifestTrustStoreStatus.RefusedRollback,
                    $"Rollback blocked: candidate {parsed.ClientVersion}@{parsed.GeneratedUtc} vs watermark {watermark?.ClientVersion}@{watermark?.GeneratedUtc}.");
            case WatermarkCompareOutcome.InvalidInput:
                return FailPromote(ManifestTrustStoreStatus.RefusedUnparseable, "Cannot compare ReleaseId (invalid clientVersion or generatedUtc).");
            // Re-accepting the same manifest creates no generation, but the active generation's
            // pair is still copied back into the install root if the mirrors differ.
            case WatermarkCompareOutcome.Duplicate:
                var active = await TryReadActiveGenerationAsync(root, cancellationToken).ConfigureAwait(false);
                await EnsureMirrorsMatchGenerationAsync(root, active, cancellationToken).ConfigureAwait(false);
                return new ManifestTrustPromoteResult
                {
                    Status = ManifestTrustStoreStatus.AlreadyCurrent,
                    ActiveGeneration = active,
                    Watermark = watermark,
                    Summary = "Identical Manifest already accepted — no new generation.",
                };
        }

        // Removes gen-N folders without COMPLETE that were left by an earlier failed run, so the
        // folder chosen below does not inherit stale files.
        await CleanupIncompleteGenerationsAsync(root, cancellationToken).ConfigureAwait(false);

        // With no readable active.gen the first generation becomes gen-1; for example, active.gen
        // holding 3 makes the new folder gen-4.
        var previousGen = await TryReadActiveGenerationAsync(root, cancellationToken).ConfigureAwait(false) ?? 0;
        var nextGen = previousGen + 1;
        var genDir = GetGenerationDirectory(root, nextGen);
        Directory.CreateDirectory(genDir);

        try
        {
            var genManifest = Path.Combine(genDir, ManifestFileName);
            var genSig = Path.Combine(genDir, SignatureFileName);
            await File.WriteAllBytesAsync(genManifest, manifestUtf8Bytes, cancellationToken).ConfigureAwait(false);
            await File.WriteAllTextAsync(genSig, signatureEnvelopeJson, Encoding.UTF8, cancellationToken).ConfigureAwait(false);

            // Reads the pair back and verifies it from disk, so a write that altered the bytes
            // never receives a COMPLETE marker.
            var reverify = await _authenticity.VerifyFilePairAsync(genManifest, cancellationToken).ConfigureAwait(false);
            if (!reverify.IsTrusted || reverify.UsedUnsignedLabPath)
            {
                // The unverified folder is removed before it can be marked complete.
                TryDeleteDirectory(genDir);
                return FailPromote(ManifestTrustStoreStatus.RefusedNoAccept, "Written generation failed authenticity re-check.");
            }

            // COMPLETE is written only after re-verification and before active.gen moves. Cleanup
            // and recovery treat any folder without it as unfinished.
            await File.WriteAllTextAsync(
                    Path.Combine(genDir, CompleteMarkerName),
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\n",
                    Encoding.UTF8,
                    cancellationToken)
                .ConfigureAwait(false);

            // active.gen switches before the mirrors and the watermark are written. If a later
            // step fails, RecoverAsync resyncs the mirrors and rebuilds the watermark from this
            // generation's manifest hash.
            await WriteActiveGenAtomicAsync(root, nextGen, cancellationToken).ConfigureAwait(false);
            await RestoreMirrorsFromGenerationAsync(root, nextGen, cancellationToken).ConfigureAwait(false);

            // Fields are trimmed and a null channel is stored as empty, matching what
            // BuildWatermarkFromGenerationAsync produces.
            var newWatermark = new AcceptedWatermark
            {
                Channel = parsed.Channel?.Trim() ?? string.Empty,
                ClientVersion = parsed.ClientVersion.Trim(),
                GeneratedUtc = parsed.GeneratedUtc.Trim(),
                ManifestSha256 = hash,
                Generation = nextGen,
            };
            await WriteWatermarkAtomicAsync(root, newWatermark, cancellationToken).ConfigureAwait(false);
            // This runs last and keeps only nextGen and nextGen - 1, which is exactly the one
            // fallback generation that RecoverAsync can reach.
            await PruneOldGenerationsAsync(root, nextGen, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Promoted Manifest generation {Gen} version={Version} hash={Hash}",
                nextGen,
                newWatermark.ClientVersion,
                hash);

            return new ManifestTrustPromoteResult
            {
                Status = ManifestTrustStoreStatus.Ok,
                ActiveGeneration = nextGen,
                Watermark = newWatermark,
                Summary = $"Promoted generation {nextGen} ({newWatermark.ClientVersion}).",
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Promote failed for generation {Gen}", nextGen);
            // A generation that already reached COMPLETE is kept even on failure, since active.gen
            // may already point at it. Otherwise the partial folder is removed.
            if (!File.Exists(Path.Combine(genDir, CompleteMarkerName)))
            {
                TryDeleteDirectory(genDir);
            }

            return FailPromote(ManifestTrustStoreStatus.InternalError, "Promote failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Steps run in order: drop unfinished generations, establish an active generation, confirm it
    /// verifies, resync the mirrors, then check the watermark against the active manifest's hash.
    /// </summary>
    public async Task<ManifestTrustRecoveryResult> RecoverAsync(
        string installRoot,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(installRoot);
        var trustDir = GetTrustDirectory(root);
        Directory.CreateDirectory(trustDir);

        await CleanupIncompleteGenerationsAsync(root, cancellationToken).ConfigureAwait(false);

        var active = await TryReadActiveGenerationAsync(root, cancellationToken).ConfigureAwait(false);
        if (active is null)
        {
            // Without a readable active.gen, the highest-numbered generation that is COMPLETE and
            // verifies is adopted; for example, if gen-5 fails verification and gen-4 passes,
            // active.gen becomes 4.
            var highest = await FindHighestCompleteAuthenticGenerationAsync(root, cancellationToken).ConfigureAwait(false);
            if (highest is null)
            {
                return FailRecover(ManifestTrustStoreStatus.InternalError, "No active.gen and no COMPLETE authentic generation.");
            }

            await WriteActiveGenAtomicAsync(root, highest.Value, cancellationToken).ConfigureAwait(false);
            active = highest;
        }

        var usable = await IsGenerationUsableAsync(root, active.Value, cancellationToken).ConfigureAwait(false);
        if (!usable)
        {
            // Fallback reaches back only one generation, matching what pruning keeps. For example,
            // an unusable active 6 tries 5, while an unusable gen 1 has nothing to fall back to
            // and fails.
            var previous = active.Value - 1;
            if (previous >= 1 && await IsGenerationUsableAsync(root, previous, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogWarning(
                    "Active generation {Gen} unusable — falling back to {Prev}",
                    active,
                    previous);
                await WriteActiveGenAtomicAsync(root, previous, cancellationToken).ConfigureAwait(false);
                active = previous;
            }
            else
            {
                return FailRecover(ManifestTrustStoreStatus.InternalError, $"Active generation {active} is corrupt/unverified and no previous valid generation exists.");
            }
        }

        // Records whether the install-root copies had to be rewritten; this is reported as
        // MirrorsRestored.
        var mirrorsRestored = await EnsureMirrorsMatchGenerationAsync(root, active, cancellationToken).ConfigureAwait(false);

        var watermarkPath = Path.Combine(trustDir, WatermarkFileName);
        var watermark = await ReadWatermarkFileAsync(watermarkPath, cancellationToken).ConfigureAwait(false);
        var status = ManifestTrustStoreStatus.Ok;

        // A missing or malformed watermark is rebuilt from the active generation's manifest and
        // reported as RecoveredWatermark.
        if (watermark is null || !IsWatermarkStructurallyValid(watermark))
        {
            watermark = await BuildWatermarkFromGenerationAsync(root, active.Value, cancellationToken).ConfigureAwait(false);
            if (watermark is null)
            {
                return FailRecover(ManifestTrustStoreStatus.InternalError, "Cannot rebuild watermark from active generation.");
            }

            await WriteWatermarkAtomicAsync(root, watermark, cancellationToken).ConfigureAwait(false);
            status = ManifestTrustStoreStatus.RecoveredWatermark;
            _logger.LogWarning("Rebuilt watermark from active generation {Gen} after corruption/missing state", active);
        }
        else
        {
            // Hashes are compared case-insensitively. A mismatch means the watermark describes a
            // different manifest, so it is rebuilt from the active generation.
            var actualHash = await HashGenerationManifestAsync(root, active.Value, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(watermark.ManifestSha256, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                watermark = await BuildWatermarkFromGenerationAsync(root, active.Value, cancellationToken).ConfigureAwait(false);
                if (watermark is null)
                {
                    return FailRecover(ManifestTrustStoreStatus.InternalError, "Active generation watermark rebuild failed.");
                }

                await WriteWatermarkAtomicAsync(root, watermark, cancellationToken).ConfigureAwait(false);
                status = ManifestTrustStoreStatus.RecoveredWatermark;
            }
        }

        return new ManifestTrustRecoveryResult
        {
            Status = status,
            ActiveGeneration = active,
            Watermark = watermark,
            MirrorsRestored = mirrorsRestored,
            Summary = status == ManifestTrustStoreStatus.RecoveredWatermark
                ? $"Recovered trust state at generation {active}."
                : $"Trust state OK at generation {active}.",
        };
    }

    /// <summary>
    /// Removes every gen-* folder that lacks a COMPLETE marker, including folders whose suffix is
    /// not a number. Deletion failures are ignored.
    /// </summary>
    private async Task CleanupIncompleteGenerationsAsync(string installRoot, CancellationToken ct)
    {
        var trustDir = GetTrustDirectory(installRoot);
        if (!Directory.Exists(trustDir))
        {
            return;
        }

        foreach (var dir in Directory.EnumerateDirectories(trustDir, "gen-*"))
        {
            var name = Path.GetFileName(dir);
            if (!name.StartsWith("gen-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var marker = Path.Combine(dir, CompleteMarkerName);
            if (!File.Exists(marker))
            {
                _logger.LogInformation("Removing incomplete generation directory {Dir}", dir);
                TryDeleteDirectory(dir);
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes every parsable gen-N other than activeGen and activeGen - 1; for example, with
    /// activeGen 4, gen-1 and gen-2 go while gen-3 and gen-4 stay. Folders whose names do not parse
    /// are left alone.
    /// </summary>
    private async Task PruneOldGenerationsAsync(string installRoot, int activeGen, CancellationToken ct)
    {
        var trustDir = GetTrustDirectory(installRoot);
        var keep = new HashSet<int> { activeGen, activeGen - 1 };

        foreach (var dir in Directory.EnumerateDirectories(trustDir, "gen-*"))
        {
            if (!TryParseGenDir(dir, out var gen))
            {
                continue;
            }

            if (!keep.Contains(gen))
            {
                TryDeleteDirectory(dir);
            }
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// A generation counts as usable only when its folder, COMPLETE marker, manifest and signature
    /// file all exist, and the pair verifies as trusted without the unsigned lab path.
    /// </summary>
    private async Task<bool> IsGenerationUsableAsync(string installRoot, int gen, CancellationToken ct)
    {
        var dir = GetGenerationDirectory(installRoot, gen);
        if (!Directory.Exists(dir) || !File.Exists(Path.Combine(dir, CompleteMarkerName)))
        {
            return false;
        }

        var manifestPath = Path.Combine(dir, ManifestFileName);
        var sigPath = Path.Combine(dir, SignatureFileName);
        if (!File.Exists(manifestPath) || !File.Exists(sigPath))
        {
            return false;
        }

        var auth = await _authenticity.VerifyFilePairAsync(manifestPath, ct).ConfigureAwait(false);
        return auth.IsTrusted && !auth.UsedUnsignedLabPath;
    }

    /// <summary>
    /// Tries the parsed generation numbers from highest to lowest and returns the first usable one,
    /// or null when none qualifies.
    /// </summary>
    private async Task<int?> FindHighestCompleteAuthenticGenerationAsync(string installRoot, CancellationToken ct)
    {
        var trustDir = GetTrustDirectory(installRoot);
        if (!Directory.Exists(trustDir))
        {
            return null;
        }

        var candidates = Directory.EnumerateDirectories(trustDir, "gen-*")
            .Select(d => TryParseGenDir(d, out var g) ? g : (int?)null)
            .Where(n => n.HasValue)
            .Select(n => n!.Value)
            .OrderByDescending(n => n);

        foreach (var gen in candidates)
        {
            if (await IsGenerationUsableAsync(installRoot, gen, ct).ConfigureAwait(false))
            {
                return gen;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a watermark from the generation's stored manifest, hashing the same bytes that were
    /// parsed. Only parse failures map to null, because the file read sits outside the try.
    /// </summary>
    private async Task<AcceptedWatermark?> BuildWatermarkFromGenerationAsync(string installRoot, int gen, CancellationToken ct)
    {
        var manifestPath = Path.Combine(GetGenerationDirectory(installRoot, gen), ManifestFileName);
        var bytes = await File.ReadAllBytesAsync(manifestPath, ct).ConfigureAwait(false);
        ClientManifest parsed;
        try
        {
            var json = Encoding.UTF8.GetString(bytes);
            parsed = JsonSerializer.Deserialize<ClientManifest>(json, ManifestJsonOptions.Create()) ?? throw new InvalidDataException("null");
        }
        catch
        {
            return null;
        }

        return new AcceptedWatermark
        {
            Channel = parsed.Channel?.Trim() ?? string.Empty,
            ClientVersion = parsed.ClientVersion.Trim(),
            GeneratedUtc = parsed.GeneratedUtc.Trim(),
            ManifestSha256 = Sha256Hex(bytes),
            Generation = gen,
        };
    }

    /// <summary>
    /// Returns null when the manifest file is absent. The hash has the same lowercase hex form that
    /// Sha256Hex produced at promote time.
    /// </summary>
    private async Task<string?> HashGenerationManifestAsync(string installRoot, int gen, CancellationToken ct)
    {
        var path = Path.Combine(GetGenerationDirectory(installRoot, gen), ManifestFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        return Sha256Hex(bytes);
    }

    /// <summary>
    /// Writes the number plus a newline to a .tmp sibling and then swaps it into place. Readers
    /// therefore find the old or the new value in whole.
    /// </summary>
    private async Task WriteActiveGenAtomicAsync(string installRoot, int generation, CancellationToken ct)
    {
        var trustDir = GetTrustDirectory(installRoot);
        var target = Path.Combine(trustDir, ActiveGenFileName);
        var temp = target + ".tmp";
        var payload = generation.ToString(CultureInfo.InvariantCulture) + "\n";
        await File.WriteAllTextAsync(temp, payload, Encoding.UTF8, ct).ConfigureAwait(false);
        if (File.Exists(target))
        {
            File.Replace(temp, target, null);
        }
        else
        {
            File.Move(temp, target);
        }
    }

    /// <summary>
    /// Uses the same temp-then-replace pattern as active.gen, with the JSON options that
    /// ReadWatermarkFileAsync also reads with.
    /// </summary>
    private async Task WriteWatermarkAtomicAsync(string installRoot, AcceptedWatermark watermark, CancellationToken ct)
    {
        var trustDir = GetTrustDirectory(installRoot);
        var target = Path.Combine(trustDir, WatermarkFileName);
        var temp = target + ".tmp";
        var json = JsonSerializer.Serialize(watermark, JsonOptions);
        await File.WriteAllTextAsync(temp, json, Encoding.UTF8, ct).ConfigureAwait(false);
        if (File.Exists(target))
        {
            File.Replace(temp, target, null);
        }
        else
        {
            File.Move(temp, target);
        }
    }

    /// <summary>
    /// Copies gen-N's manifest and then its signature into the install root, each through
    /// CopyReplaceAsync.
    /// </summary>
    private async Task RestoreMirrorsFromGenerationAsync(string installRoot, int gen, CancellationToken ct)
    {
        var genDir = GetGenerationDirectory(installRoot, gen);
        var srcManifest = Path.Combine(genDir, ManifestFileName);
        var srcSig = Path.Combine(genDir, SignatureFileName);
        var dstManifest = Path.Combine(installRoot, ManifestFileName);
        var dstSig = Path.Combine(installRoot, SignatureFileName);

        await CopyReplaceAsync(srcManifest, dstManifest, ct).ConfigureAwait(false);
        await CopyReplaceAsync(srcSig, dstSig, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without touching anything when there is no generation or its pair is missing.
    /// Otherwise it restores both files when either differs, and reports whether it did.
    /// </summary>
    private async Task<bool> EnsureMirrorsMatchGenerationAsync(string installRoot, int? gen, CancellationToken ct)
    {
        if (gen is null)
        {
            return false;
        }

        var genDir = GetGenerationDirectory(installRoot, gen.Value);
        var srcManifest = Path.Combine(genDir, ManifestFileName);
        var srcSig = Path.Combine(genDir, SignatureFileName);
        if (!File.Exists(srcManifest) || !File.Exists(srcSig))
        {
            return false;
        }

        var dstManifest = Path.Combine(installRoot, ManifestFileName);
        var dstSig = Path.Combine(installRoot, SignatureFileName);
        // A missing mirror compares as unequal, so absent install-root copies are recreated.
        var needRestore = !FilesEqual(srcManifest, dstManifest) || !FilesEqual(srcSig, dstSig);
        if (needRestore)
        {
            await RestoreMirrorsFromGenerationAsync(installRoot, gen.Value, ct).ConfigureAwait(false);
        }

        return needRestore;
    }

    /// <summary>
    /// Streams into destination.tmp first and then replaces or moves it over destination, so the
    /// destination never holds a partial copy.
    /// </summary>
    private static async Task CopyReplaceAsync(string source, string destination, CancellationToken ct)
    {
        var temp = destination + ".tmp";
        await using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
        await using (var dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        }

        if (File.Exists(destination))
        {
            File.Replace(temp, destination, null);
        }
        else
        {
            File.Move(temp, destination);
        }
    }

    /// <summary>
    /// Compares whole files byte for byte and returns false when either file is missing.
    /// </summary>
    private static bool FilesEqual(string a, string b)
    {
        if (!File.Exists(a) || !File.Exists(b))
        {
            return false;
        }

        var bytesA = File.ReadAllBytes(a);
        var bytesB = File.ReadAllBytes(b);
        return bytesA.AsSpan().SequenceEqual(bytesB);
    }

    private static string GetGenerationDirectory(string installRoot, int gen)
        => Path.Combine(Path.GetFullPath(installRoot), TrustDirectoryName, $"gen-{gen}");

    /// <summary>
    /// Accepts names starting with gen- in any case and followed by an integer of at least 1; for
    /// example, gen-3 gives 3, while gen-0 and gen-x are rejected.
    /// </summary>
    private static bool TryParseGenDir(string dir, out int gen)
    {
        gen = 0;
        var name = Path.GetFileName(dir);
        if (!name.StartsWith("gen-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(name.AsSpan(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out gen) && gen >= 1;
    }

    private static async Task<int?> ReadActiveGenFileAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var text = (await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)).Trim();
            // Trimming removes the trailing newline that WriteActiveGenAtomicAsync writes, before
            // the text is parsed.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g) && g >= 1
                ? g
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<AcceptedWatermark?> ReadWatermarkFileAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Any read or JSON failure yields null, which RecoverAsync treats the same as a
            // missing file.
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<AcceptedWatermark>(stream, JsonOptions, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks shape only: a non-blank version, timestamp and hash, a hash of 64 characters (the hex
    /// length of SHA-256) and a generation of at least 1. The channel may be empty.
    /// </summary>
    private static bool IsWatermarkStructurallyValid(AcceptedWatermark wm)
        => !string.IsNullOrWhiteSpace(wm.ClientVersion)
           && !string.IsNullOrWhiteSpace(wm.GeneratedUtc)
           && !string.IsNullOrWhiteSpace(wm.ManifestSha256)
           && wm.ManifestSha256.Trim().Length == 64
           && wm.Generation >= 1;

    /// <summary>
    /// Turns the 32-byte digest into 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch
        {
            // Best-effort cleanup
        }
    }

    /// <summary>
    /// Failure results carry only a status and a summary, leaving ActiveGeneration and Watermark
    /// unset.
    /// </summary>
    private static ManifestTrustPromoteResult FailPromote(ManifestTrustStoreStatus status, string summary)
        => new()
        {
            Status = status,
            Summary = summary,
        };

    private static ManifestTrustRecoveryResult FailRecover(ManifestTrustStoreStatus status, string summary)
        => new()
        {
            Status = status,
            Summary = summary,
        };
}
