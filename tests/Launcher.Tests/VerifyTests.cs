/*
 * The verify job (start and the Verify button) through the registered services: trust, promotion,
 * recovery, validation and the size and SHA-256 of every file with the hash cache.
 */
using Launcher.Core.Abstractions;
using Launcher.Infrastructure.Trust;
using Launcher.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests;

public sealed class VerifyTests
{
    /// <summary>
    /// Three files, two in nested folders, each tagged required by TestInstall.Manifest, so a clean
    /// install counts three valid files.
    /// </summary>
    private static readonly (string Path, string Content)[] Files =
    {
        ("Main.exe", "client image"),
        ("Data/Item.bmd", "items"),
        ("Data/Local/Text.bmd", "texts"),
    };

    [Fact]
    public async Task Verify_job_promotes_the_signed_manifest_and_finds_missing_and_modified_files()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);

        // Settings give an empty UpdateBaseUrl, so the job checks only the files and the signed
        // Manifest that Install wrote at the root.
        var ok = await install.Orchestrator.VerifyManifestAsync(install.Settings);
        Assert.True(ok.TrustOk, ok.TrustSummary);
        Assert.True(ok.CanStart, ok.Summary);
        Assert.Equal(3, ok.ValidCount);
        Assert.Equal(1, ok.TrustGeneration);
        // The verify job promotes the root Manifest into the trust store, and the store reports
        // generation 1 as active.
        Assert.Equal(1, await install.Get<IManifestTrustStore>().TryReadActiveGenerationAsync(install.Root));

        // One deleted file counts as missing and one rewritten file counts as modified, and with
        // these CanStart is false while trust still holds.
        File.Delete(install.PathOf("Data/Item.bmd"));
        install.WriteFile("Data/Local/Text.bmd", "changed texts");
        var broken = await install.Orchestrator.VerifyManifestAsync(install.Settings);
        Assert.True(broken.TrustOk);
        Assert.Equal(1, broken.MissingCount);
        Assert.Equal(1, broken.ModifiedCount);
        Assert.False(broken.CanStart);
    }

    [Fact]
    public async Task A_change_that_keeps_size_and_time_is_found_only_by_a_full_hash()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);
        var verifier = install.Get<ILocalManifestVerifier>();
        Assert.True((await verifier.VerifyAsync(install.Root)).CanStart);

        // "ITEMS" has the same five-byte length as "items", and the old write time is put back, so
        // size and time match what the first verify recorded.
        var path = install.PathOf("Data/Item.bmd");
        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "ITEMS");
        File.SetLastWriteTimeUtc(path, written);

        // A plain verify still passes on the unchanged size and time, and only forceFullHash
        // recomputes SHA-256 and sees the changed content.
        Assert.True((await verifier.VerifyAsync(install.Root)).CanStart);
        var deep = await verifier.VerifyAsync(install.Root, forceFullHash: true);
        Assert.Equal(1, deep.ModifiedCount);
        Assert.False(deep.CanStart);
    }

    [Fact]
    public async Task A_manifest_changed_after_signing_or_listing_a_path_outside_the_root_is_refused()
    {
        using var tampered = new TestInstall();
        var manifest = tampered.Install("1.47.0", Files);
        // This replaces a byte of the Manifest after it was signed, so the stored signature no
        // longer matches the bytes on disk.
        manifest[^2] = (byte)' ';
        File.WriteAllBytes(tampered.PathOf("manifest.json"), manifest);
        var result = await tampered.Get<ILocalManifestVerifier>().VerifyAsync(tampered.Root);
        Assert.False(result.TrustOk);
        Assert.Contains("signature does not match", result.TrustSummary);

        using var escaping = new TestInstall();
        // This Manifest is validly signed, so the refusal comes from path validation:
        // "../outside.txt" escapes the install root.
        escaping.Install("1.47.0", new[] { ("Main.exe", "client image"), ("../outside.txt", "x") });
        var refused = await escaping.Get<ILocalManifestVerifier>().VerifyAsync(escaping.Root);
        Assert.False(refused.TrustOk);
        Assert.Contains(refused.ValidationErrors, e => e.Contains("escapes the install root"));
    }

    [Fact]
    public async Task Recovery_rebuilds_a_deleted_watermark_and_falls_back_from_an_unusable_generation()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);
        var verifier = install.Get<ILocalManifestVerifier>();
        var store = install.Get<IManifestTrustStore>();
        Assert.True((await verifier.VerifyAsync(install.Root)).CanStart);

        // Deleting the watermark does not block start, and the next verify rebuilds it from the
        // trusted generation with version 1.47.0.
        var watermark = Path.Combine(store.GetTrustDirectory(install.Root), ManifestTrustStore.WatermarkFileName);
        File.Delete(watermark);
        Assert.True((await verifier.VerifyAsync(install.Root)).CanStart);
        Assert.Equal("1.47.0", (await store.TryReadWatermarkAsync(install.Root))?.ClientVersion);

        var v2 = TestInstall.Manifest("1.48.0", Files);
        // Promoting 1.48.0 through the store makes generation 2 active without touching the root
        // Manifest.
        Assert.Equal(2, (await store.TryPromoteAsync(install.Root, v2, install.Sign(v2))).ActiveGeneration);
        // Overwriting gen-2's stored Manifest with "{}" makes that generation unusable, so verify
        // falls back to generation 1 and its 1.47.0 Manifest, which still matches the files.
        File.WriteAllText(Path.Combine(store.GetTrustDirectory(install.Root), "gen-2", ManifestTrustStore.ManifestFileName), "{}");

        var fallback = await verifier.VerifyAsync(install.Root);
        Assert.True(fallback.CanStart, fallback.Summary);
        Assert.Equal(1, fallback.TrustGeneration);
        Assert.Equal("1.47.0", fallback.ManifestVersion);
    }

    [Fact]
    public async Task An_unsigned_root_manifest_is_accepted_only_on_a_lab_channel_of_a_lab_build()
    {
        // An unsigned root Manifest is accepted only when both the build flavor and the Manifest's
        // channel are lab, and the result is marked as the lab trust fallback.
        using var lab = new TestInstall(UpdateTrustFlavor.Lab);
        lab.Install("1.47.0", Files, signed: false, channel: "lab");
        var accepted = await lab.Get<ILocalManifestVerifier>().VerifyAsync(lab.Root);
        Assert.True(accepted.CanStart, accepted.Summary);
        Assert.True(accepted.IsLabTrustFallback);

        // A lab build still refuses an unsigned Manifest on the release channel.
        using var otherChannel = new TestInstall(UpdateTrustFlavor.Lab);
        otherChannel.Install("1.47.0", Files, signed: false, channel: "release");
        var refused = await otherChannel.Get<ILocalManifestVerifier>().VerifyAsync(otherChannel.Root);
        Assert.False(refused.TrustOk);
        Assert.Contains("not permitted", refused.TrustSummary);

        // A PublicRelease build refuses an unsigned Manifest even when its channel is lab.
        using var release = new TestInstall(UpdateTrustFlavor.PublicRelease);
        release.Install("1.47.0", Files, signed: false, channel: "lab");
        Assert.False((await release.Get<ILocalManifestVerifier>().VerifyAsync(release.Root)).TrustOk);
    }

    [Fact]
    public async Task The_authenticated_loader_loads_a_signed_pair_and_refuses_an_unsigned_release_manifest()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);
        // The loader is built directly from the registered authenticity verifier and the install's
        // custom trust store.
        var loader = new TrustedManifestLoader(
            install.Get<IManifestAuthenticityVerifier>(), install.TrustStore, NullLogger<TrustedManifestLoader>.Instance);

        var signed = await loader.LoadAuthenticatedAsync(install.PathOf("manifest.json"));
        Assert.True(signed.Success);
        Assert.Equal(3, signed.Manifest!.Files.Count);

        // With only the .sig removed, the PublicRelease trust store reports MissingSignature
        // instead of loading the Manifest.
        File.Delete(install.PathOf("manifest.json.sig"));
        var unsigned = await loader.LoadAuthenticatedAsync(install.PathOf("manifest.json"));
        Assert.False(unsigned.Success);
        Assert.Equal(ManifestAuthenticityStatus.MissingSignature, unsigned.Authenticity.Status);
    }
}
