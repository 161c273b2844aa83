/*
 * The repair job (the Repair button): LaunchOrchestrator.RepairClientAsync through the registered
 * services against a loopback update channel with a Manifest signed by the test's key.
 */
using Launcher.Infrastructure.Updates;
using Launcher.Models;

namespace Launcher.Tests;

public sealed class RepairTests
{
    private static readonly (string Path, string Content)[] Files =
    {
        ("Main.exe", "client image"),
        ("Data/Item.bmd", "items"),
        ("Data/Local/Text.bmd", "texts"),
    };

    private static (TestInstall Install, TestChannel Channel, LauncherSettings Settings) Setup()
    {
        var install = new TestInstall(UpdateTrustFlavor.Lab);
        var channel = new TestChannel();
        var settings = install.Settings;
        settings.UpdateBaseUrl = channel.BaseUrl;
        return (install, channel, settings);
    }

    [Fact]
    public async Task Repair_restores_missing_and_modified_files_then_finds_the_client_up_to_date()
    {
        var (install, channel, settings) = Setup();
        using var _ = install;
        using var __ = channel;
        channel.Publish(install, "1.47.0", Files);
        install.WriteFile("Main.exe", "client image");
        install.WriteFile("Data/Local/Text.bmd", "TEXTS");

        var repaired = await install.Orchestrator.RepairClientAsync(settings);
        Assert.Equal(ClientRepairPhase.Complete, repaired.Phase);
        Assert.True(repaired.CanStart, repaired.Summary);
        Assert.Equal("items", File.ReadAllText(install.PathOf("Data/Item.bmd")));
        Assert.Equal("texts", File.ReadAllText(install.PathOf("Data/Local/Text.bmd")));

        var objectsBefore = channel.ObjectRequests.Count();
        var again = await install.Orchestrator.RepairClientAsync(settings);
        Assert.Equal(ClientRepairPhase.UpToDate, again.Phase);
        Assert.True(again.CanStart);
        Assert.Equal(objectsBefore, channel.ObjectRequests.Count());
    }

    [Fact]
    public async Task An_object_that_does_not_match_its_hash_is_not_applied()
    {
        var (install, channel, settings) = Setup();
        using var _ = install;
        using var __ = channel;
        channel.Publish(install, "1.47.0", Files);
        channel.Put("Data/Item.bmd", "ITEMS");
        install.WriteFile("Main.exe", "client image");
        install.WriteFile("Data/Local/Text.bmd", "texts");
        install.WriteFile("Data/Item.bmd", "local");

        var result = await install.Orchestrator.RepairClientAsync(settings);
        Assert.Equal(ClientRepairPhase.Failed, result.Phase);
        Assert.Contains("Data/Item.bmd", result.Summary);
        Assert.Equal("local", File.ReadAllText(install.PathOf("Data/Item.bmd")));
        Assert.Empty(Directory.GetFiles(install.PathOf(SafeFileApplier.UpdateDirectoryName), "*.partial"));
    }

    [Fact]
    public async Task A_channel_manifest_older_than_the_accepted_one_is_refused()
    {
        var (install, channel, settings) = Setup();
        using var _ = install;
        using var __ = channel;
        install.Install("1.48.0", Files);
        Assert.True((await install.Orchestrator.VerifyManifestAsync(settings)).CanStart);
        channel.Publish(install, "1.47.0", Files);

        var result = await install.Orchestrator.RepairClientAsync(settings);
        Assert.Equal(ClientRepairPhase.Failed, result.Phase);
        Assert.Contains("Rollback", result.Summary);
        Assert.Equal("1.48.0", (await install.Orchestrator.VerifyManifestAsync(settings)).ManifestVersion);
    }

    [Fact]
    public async Task A_changed_launcher_is_swapped_last_and_asks_for_a_restart()
    {
        var (install, channel, settings) = Setup();
        using var _ = install;
        using var __ = channel;
        var files = Files.Append((LauncherSelfUpdateService.LauncherFileName, "new launcher")).ToArray();
        channel.Publish(install, "1.47.0", files);
        foreach (var (path, content) in Files)
        {
            install.WriteFile(path, content);
        }

        install.WriteFile(LauncherSelfUpdateService.LauncherFileName, "old launcher");

        var result = await install.Orchestrator.RepairClientAsync(settings);
        Assert.Equal(ClientRepairPhase.RestartRequired, result.Phase);
        Assert.True(result.RequiresLauncherRestart);
        Assert.Equal(install.PathOf(LauncherSelfUpdateService.LauncherFileName), result.NewLauncherPath);
        Assert.Equal("new launcher", File.ReadAllText(result.NewLauncherPath!));
        Assert.Equal("old launcher", File.ReadAllText(result.NewLauncherPath + LauncherSelfUpdateService.BackupSuffix));
    }

    [Fact]
    public async Task A_cancelled_repair_throws_and_leaves_no_partial()
    {
        var (install, channel, settings) = Setup();
        using var _ = install;
        using var __ = channel;
        channel.Publish(install, "1.47.0", Files);
        install.WriteFile("Main.exe", "client image");

        using var cts = new CancellationTokenSource();
        var progress = new InlineProgress<ClientRepairProgress>(p =>
        {
            if (p.Phase == ClientRepairPhase.DownloadingFile)
            {
                cts.Cancel();
            }
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => install.Orchestrator.RepairClientAsync(settings, progress, cts.Token));
        Assert.Empty(Directory.GetFiles(install.PathOf(SafeFileApplier.UpdateDirectoryName), "*.partial"));
        foreach (var (path, content) in Files)
        {
            Assert.True(!File.Exists(install.PathOf(path)) || File.ReadAllText(install.PathOf(path)) == content, path);
        }
    }
}
