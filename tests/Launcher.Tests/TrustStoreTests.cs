/*
 * Promotion of signed Manifests into trusted generations, with the rollback watermark.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Tests;

public sealed class TrustStoreTests
{
    [Fact]
    public async Task Promote_accepts_a_new_manifest_once_and_refuses_an_older_one()
    {
        using var install = new TestInstall();
        var store = install.Get<IManifestTrustStore>();
        var v2 = TestInstall.Manifest("1.2.0", new[] { ("Main.exe", "client") });

        // The trust directory starts empty, so the first promotion of a Manifest signed with the
        // install's test key becomes generation 1.
        var first = await store.TryPromoteAsync(install.Root, v2, install.Sign(v2));
        Assert.Equal(ManifestTrustStoreStatus.Ok, first.Status);
        Assert.Equal(1, first.ActiveGeneration);

        // Promoting the same bytes again is reported as AlreadyCurrent, still counts as success,
        // and creates no gen-2 folder, as the check below confirms.
        var replay = await store.TryPromoteAsync(install.Root, v2, install.Sign(v2));
        Assert.Equal(ManifestTrustStoreStatus.AlreadyCurrent, replay.Status);
        Assert.True(replay.Success);
        Assert.Equal(1, replay.ActiveGeneration);
        Assert.False(Directory.Exists(Path.Combine(store.GetTrustDirectory(install.Root), "gen-2")));

        var v1 = TestInstall.Manifest("1.1.0", new[] { ("Main.exe", "older client") });
        // 1.1.0 is older than the promoted 1.2.0, so a valid signature is not enough: the store
        // refuses it as a rollback and generation 1 stays active.
        var rollback = await store.TryPromoteAsync(install.Root, v1, install.Sign(v1));
        Assert.Equal(ManifestTrustStoreStatus.RefusedRollback, rollback.Status);
        Assert.Equal(1, await store.TryReadActiveGenerationAsync(install.Root));
    }
}
