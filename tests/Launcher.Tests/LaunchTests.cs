/*
 * The start-the-game job (START GAME, START ANOTHER): LaunchOrchestrator.LaunchAsync through the
 * registered services, with the game client stand-in stubs/Main.exe copied into the install.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Tests;

public sealed class LaunchTests
{
    /// <summary>
    /// Read once for the class; each test writes this text into its install as Main.exe.
    /// </summary>
    private static readonly string StubClient = File.ReadAllText(FindStub());

    private static string FindStub()
    {
        // Walks up from the test output folder toward the file-system root and takes the first
        // stubs/Main.exe it finds, so the tests work at any build output depth.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var stub = Path.Combine(dir.FullName, "stubs", "Main.exe");
            if (File.Exists(stub))
            {
                return stub;
            }
        }

        // Throwing here fails the static initialiser, so every test in the class fails, not just
        // one.
        throw new FileNotFoundException("stubs/Main.exe not found above the test folder.");
    }

    /// <summary>The files of a test install: the client stand-in and one data file.</summary>
    private static (string Path, string Content)[] Files => new[] { ("Main.exe", StubClient), ("Data/Item.bmd", "items") };

    /// <summary>
    /// On Unix a file written from text has no execute bit, so the client could not be started
    /// without this; Windows needs nothing.
    /// </summary>
    private static void MakeClientExecutable(TestInstall install)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(install.PathOf("Main.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    [Fact]
    public async Task Start_runs_the_client_with_the_connect_arguments_and_tracks_it_until_it_exits()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);
        MakeClientExecutable(install);
        var launcher = install.Get<IGameProcessLauncher>();
        var exited = new TaskCompletionSource();
        // The handler is attached before the launch, so an exit that comes quickly is not missed.
        launcher.GameExited += (_, _) => exited.TrySetResult();

        var result = await install.Orchestrator.LaunchAsync(install.Settings);
        // The user message and technical detail go into the assertion text, so a failure shows why
        // the launch was refused.
        Assert.True(result.Success, result.UserMessage + " " + result.TechnicalDetail);
        Assert.NotNull(result.ProcessId);
        // Right after the launch, exactly one process is tracked.
        Assert.Equal(1, launcher.RunningCount);

        // WaitAsync throws TimeoutException after 20 seconds, failing the test if GameExited never
        // fires.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(0, launcher.RunningCount);
        // The test expects the client's arguments in main-exe-args.txt in the install: the connect
        // command with the configured host and port.
        Assert.Equal("connect /u127.127.127.127 /p44406", File.ReadAllText(install.PathOf("main-exe-args.txt")).Trim());
    }

    [Fact]
    public async Task An_invalid_endpoint_is_refused_with_the_validator_message_and_nothing_starts()
    {
        using var install = new TestInstall();
        install.Install("1.47.0", Files);
        MakeClientExecutable(install);
        var settings = install.Settings;

        settings.ServerHost = " ";
        Assert.Contains("not configured", (await install.Orchestrator.LaunchAsync(settings)).UserMessage);
        settings.ServerHost = "127.0.0.1";
        Assert.Contains("127.127.127.127", (await install.Orchestrator.LaunchAsync(settings)).UserMessage);
        settings.ServerHost = "127.127.127.127";
        settings.ServerPort = 44405;
        Assert.Contains("44406", (await install.Orchestrator.LaunchAsync(settings)).UserMessage);

        // No process was tracked and no argument file was written, so none of the three attempts
        // started the client.
        Assert.Equal(0, install.Get<IGameProcessLauncher>().RunningCount);
        Assert.False(File.Exists(install.PathOf("main-exe-args.txt")));
    }

    [Fact]
    public async Task Without_a_manifest_a_lab_build_starts_through_the_presence_check_only_when_Main_exe_is_there()
    {
        // With no Manifest and no Main.exe, the launch is refused.
        using var missing = new TestInstall(UpdateTrustFlavor.Lab);
        var refused = await missing.Orchestrator.LaunchAsync(missing.Settings);
        Assert.False(refused.Success);

        using var present = new TestInstall(UpdateTrustFlavor.Lab);
        // With only Main.exe present and still no Manifest, the launch succeeds.
        present.WriteFile("Main.exe", StubClient);
        MakeClientExecutable(present);
        var started = await present.Orchestrator.LaunchAsync(present.Settings);
        Assert.True(started.Success, started.UserMessage);
    }

    [Fact]
    public async Task With_an_update_channel_START_updates_first_and_a_failed_update_blocks_it()
    {
        using var install = new TestInstall(UpdateTrustFlavor.Lab);
        using var channel = new TestChannel();
        // The channel holds a signed 1.47.0 Manifest for both files while the install has only
        // Main.exe, so START must first download Data/Item.bmd.
        channel.Publish(install, "1.47.0", Files);
        install.WriteFile("Main.exe", StubClient);
        MakeClientExecutable(install);
        var settings = install.Settings;
        settings.UpdateBaseUrl = channel.BaseUrl;

        // The channel now serves content that does not match the Manifest hash, so the update
        // fails and the launch is blocked with the file named in the message.
        channel.Put("Data/Item.bmd", "ITEMS");
        var blocked = await install.Orchestrator.LaunchAsync(settings);
        Assert.False(blocked.Success);
        Assert.Contains("Data/Item.bmd", blocked.UserMessage);
        Assert.Equal(0, install.Get<IGameProcessLauncher>().RunningCount);

        // Once matching content is back on the channel, the same settings update the file and
        // start the client.
        channel.Put("Data/Item.bmd", "items");
        var started = await install.Orchestrator.LaunchAsync(settings);
        Assert.True(started.Success, started.UserMessage);
        Assert.Equal("items", File.ReadAllText(install.PathOf("Data/Item.bmd")));
    }
}
