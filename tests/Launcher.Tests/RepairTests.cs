/*
 * The repair job (the Repair button): LaunchOrchestrator.RepairClientAsync through the registered
 * services against a loopback update channel with a Manifest signed by the test's key.
 */
using Launcher.Infrastructure.Updates;
using Launcher.Models;

namespace Launcher.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets a fresh install and channel, both
/// disposed afterwards.
/// </summary>
public sealed class RepairTests : IDisposable
{
    private readonly TestInstall _install = new(UpdateTrustFlavor.Lab);
    private readonly TestChannel _channel = new();
    private readonly LauncherSettings _settings;

    /// <summary>
    /// The published client; each test decides which of these files the install already has, and
    /// with what content.
    /// </summary>
    private static readonly (string Path, string Content)[] Files =
    {
        ("Main.exe", "client image"),
        ("Data/Item.bmd", "items"),
        ("Data/Local/Text.bmd", "texts"),
    };

    public RepairTests()
    {
        _settings = _install.Settings;
        // Points repairs at the loopback channel; without a base URL the repair would skip the
        // fetch.
        _settings.UpdateBaseUrl = _channel.BaseUrl;
    }

    public void Dispose()
    {
        _channel.Dispose();
        _install.Dispose();
    }

    [Fact]
    public async Task Repair_restores_missing_and_modified_files_then_finds_the_client_up_to_date()
    {
        _channel.Publish(_install, "1.47.0", Files);
        // Main.exe matches, Data/Local/Text.bmd has changed content and Data/Item.bmd is missing,
        // so two files need repair.
        _install.WriteFile("Main.exe", "client image");
        _install.WriteFile("Data/Local/Text.bmd", "TEXTS");

        var repaired = await _install.Orchestrator.RepairClientAsync(_settings);
        Assert.Equal(ClientRepairPhase.Complete, repaired.Phase);
        Assert.True(repaired.CanStart, repaired.Summary);
        Assert.Equal("items", File.ReadAllText(_install.PathOf("Data/Item.bmd")));
        Assert.Equal("texts", File.ReadAllText(_install.PathOf("Data/Local/Text.bmd")));

        // The second run must find everything valid and download nothing, so the object request
        // count stays the same.
        var objectsBefore = _channel.ObjectRequests.Count();
        var again = await _install.Orchestrator.RepairClientAsync(_settings);
        Assert.Equal(ClientRepairPhase.UpToDate, again.Phase);
        Assert.True(again.CanStart);
        Assert.Equal(objectsBefore, _channel.ObjectRequests.Count());
    }

    [Fact]
    public async Task An_object_that_does_not_match_its_hash_is_not_applied()
    {
        _channel.Publish(_install, "1.47.0", Files);
        // The channel serves "ITEMS" while the signed Manifest describes "items", so the download
        // fails its hash check.
        _channel.Put("Data/Item.bmd", "ITEMS");
        _install.WriteFile("Main.exe", "client image");
        _install.WriteFile("Data/Local/Text.bmd", "texts");
        _install.WriteFile("Data/Item.bmd", "local");

        var result = await _install.Orchestrator.RepairClientAsync(_settings);
        Assert.Equal(ClientRepairPhase.Failed, result.Phase);
        Assert.Contains("Data/Item.bmd", result.Summary);
        // The local file keeps its content, and no partial is left in the update folder.
        Assert.Equal("local", File.ReadAllText(_install.PathOf("Data/Item.bmd")));
        Assert.Empty(Directory.GetFiles(_install.PathOf(SafeFileApplier.UpdateDirectoryName), "*.partial"));
    }

    [Fact]
    public async Task A_channel_manifest_older_than_the_accepted_one_is_refused()
    {
        // 1.48.0 is installed and accepted first, so the 1.47.0 published afterwards is older than
        // the accepted Manifest.
        _install.Install("1.48.0", Files);
        Assert.True((await _install.Orchestrator.VerifyManifestAsync(_settings)).CanStart);
        _channel.Publish(_install, "1.47.0", Files);

        var result = await _install.Orchestrator.RepairClientAsync(_settings);
        Assert.Equal(ClientRepairPhase.Failed, result.Phase);
        // The refusal names the rollback, and the install keeps the 1.48.0 Manifest afterwards.
        Assert.Contains("Rollback", result.Summary);
        Assert.Equal("1.48.0", (await _install.Orchestrator.VerifyManifestAsync(_settings)).ManifestVersion);
    }

    [Fact]
    public async Task A_changed_launcher_is_swapped_last_and_asks_for_a_restart()
    {
        // The launcher file is added to the published set; all other files are written with
        // matching content, so only the launcher is broken.
        var files = Files.Append((LauncherSelfUpdateService.LauncherFileName, "new launcher")).ToArray();
        _channel.Publish(_install, "1.47.0", files);
        foreach (var (path, content) in Files)
        {
            _install.WriteFile(path, content);
        }

        _install.WriteFile(LauncherSelfUpdateService.LauncherFileName, "old launcher");

        var result = await _install.Orchestrator.RepairClientAsync(_settings);
        // The repair ends in RestartRequired, with the new launcher at its usual path and the old
        // one kept beside it under the backup suffix.
        Assert.Equal(ClientRepairPhase.RestartRequired, result.Phase);
        Assert.True(result.RequiresLauncherRestart);
        Assert.Equal(_install.PathOf(LauncherSelfUpdateService.LauncherFileName), result.NewLauncherPath);
        Assert.Equal("new launcher", File.ReadAllText(result.NewLauncherPath!));
        Assert.Equal("old launcher", File.ReadAllText(result.NewLauncherPath + LauncherSelfUpdateService.BackupSuffix));
    }

    [Fact]
    public async Task A_cancelled_repair_throws_and_leaves_no_partial()
    {
        _channel.Publish(_install, "1.47.0", Files);
        _install.WriteFile("Main.exe", "client image");

        using var cts = new CancellationTokenSource();
        // Cancels as soon as a per-file download phase is reported, that is, during the first
        // download.
        var progress = new InlineProgress<ClientRepairProgress>(p =>
        {
            if (p.Phase == ClientRepairPhase.DownloadingFile)
            {
                cts.Cancel();
            }
        });

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _install.Orchestrator.RepairClientAsync(_settings, progress, cts.Token));
        // No partial remains, and each client file is either absent or holds its full published
        // content, never a partly written one.
        Assert.Empty(Directory.GetFiles(_install.PathOf(SafeFileApplier.UpdateDirectoryName), "*.partial"));
        foreach (var (path, content) in Files)
        {
            Assert.True(!File.Exists(_install.PathOf(path)) || File.ReadAllText(_install.PathOf(path)) == content, path);
        }
    }
}
