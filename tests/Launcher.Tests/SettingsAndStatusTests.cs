/*
 * The settings dialog's job (launcher-settings.json and the client's config.ini) and the server
 * status job, through the registered services. They share the settings file, so they run in one
 * class, one after the other.
 */
using System.Net;
using System.Net.Sockets;
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Tests;

public sealed class SettingsAndStatusTests
{
    [Fact]
    public void Settings_are_saved_normalised_and_applied_to_config_ini_keeping_its_other_keys()
    {
        using var install = new TestInstall();
        var store = install.Get<ILauncherSettingsStore>();
        // Deleting the settings file first shows that Load creates it when it is missing.
        File.Delete(store.SettingsFilePath);
        var settings = store.Load();
        Assert.True(File.Exists(store.SettingsFilePath));

        // After the reload the blank host is replaced by the store's default, the volumes are
        // clamped (15 to 10, -3 to 0), and a trailing '/' is added to the update URL.
        settings.ServerHost = " ";
        settings.SoundVolume = 15;
        settings.MusicVolume = -3;
        settings.Resolution = "800x400";
        settings.UpdateBaseUrl = "https://updates.cdn.example/release";
        store.Save(settings);
        var loaded = store.Load();
        Assert.Equal("203.0.113.10", loaded.ServerHost);
        Assert.Equal((10, 0), (loaded.SoundVolume, loaded.MusicVolume));
        Assert.Equal("https://updates.cdn.example/release/", loaded.UpdateBaseUrl);

        var config = install.Get<IMuClientConfigService>();
        // config.ini is seeded with a LOGIN key and a custom section, to show that Apply keeps
        // keys it does not manage.
        File.WriteAllText(config.ConfigFilePath, "[LOGIN]\r\nRememberMe=1\r\n[Custom]\r\nKey=kept\r\n");
        config.ApplyFromLauncherSettings(settings);
        var ini = File.ReadAllText(config.ConfigFilePath);
        // Apply gets the object that was passed to Save, yet the ini holds in-range values:
        // 800x400 is written as 1280x720, 15 as 10 and -3 as 0.
        foreach (var line in new[] { "Width=1280", "Height=720", "SoundVolume=10", "MusicVolume=0", "RememberMe=1", "Key=kept" })
        {
            Assert.Contains(line, ini);
        }
    }

    [Fact]
    public async Task Server_status_is_online_while_the_connect_server_listens_and_offline_after()
    {
        using var install = new TestInstall();
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint and saved so
        // the status probe targets it.
        var listener = new TcpListener(IPAddress.Parse("127.127.127.127"), 0);
        listener.Start();
        var store = install.Get<ILauncherSettingsStore>();
        var settings = store.Load();
        settings.ServerHost = "127.127.127.127";
        settings.ServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        store.Save(settings);
        var status = install.Get<IServerStatusProvider>();

        var online = await status.GetStatusAsync();
        Assert.Equal(ServerAvailability.Online, online.Availability);
        Assert.Equal("Status: Online", online.DisplayText);
        // An already-cancelled token must make the status check throw instead of returning a
        // status.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => status.GetStatusAsync(cancelled.Token));

        // Once the listener stops, the same endpoint reads Offline.
        listener.Stop();
        Assert.Equal("Status: Offline", (await status.GetStatusAsync()).DisplayText);
    }
}
