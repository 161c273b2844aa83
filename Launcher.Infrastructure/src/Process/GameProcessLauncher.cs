/*
 * Starts the game client, Main.exe, with the arguments connect /u<host> /p<port> in the game
 * folder, and tracks every client it started, since several windows may run at once. Each start
 * and each exit raises RunningCountChanged; GameExited follows when the last one exits.
 * StopTracking forgets the clients without ending them.
 */
using System.ComponentModel;
using System.Diagnostics;
using Launcher.Core.Abstractions;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Process;

public sealed class GameProcessLauncher : IGameProcessLauncher
{
    private readonly object _gate = new();
    private readonly List<System.Diagnostics.Process> _running = new();
    private readonly ILogger<GameProcessLauncher> _logger;

    public GameProcessLauncher(ILogger<GameProcessLauncher> logger)
    {
        _logger = logger;
    }

    public event EventHandler? RunningCountChanged;

    public event EventHandler? GameExited;

    public int RunningCount
    {
        get
        {
            lock (_gate)
            {
                return _running.Count;
            }
        }
    }

    public bool IsGameRunning => RunningCount > 0;

    public LaunchResult Start(LaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var startInfo = new ProcessStartInfo
        {
            FileName = request.MainExePath,
            WorkingDirectory = request.GameDirectory,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add("connect");
        startInfo.ArgumentList.Add($"/u{request.ServerHost}");
        startInfo.ArgumentList.Add($"/p{request.ServerPort}");

        System.Diagnostics.Process process;
        try
        {
            process = System.Diagnostics.Process.Start(startInfo)
                      ?? throw new InvalidOperationException("No process was started.");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            _logger.LogError(ex, "Could not start {Exe}", request.MainExePath);
            return LaunchResult.Fail("Could not start the game client (Main.exe).", ex.Message);
        }

        var processId = process.Id;
        process.EnableRaisingEvents = true;
        process.Exited += OnExited;
        lock (_gate)
        {
            _running.Add(process);
        }

        _logger.LogInformation("Started Main.exe pid {Pid}", processId);
        RunningCountChanged?.Invoke(this, EventArgs.Empty);
        // A client that ended before the handler was attached is counted out here.
        if (process.HasExited)
        {
            OnExited(process, EventArgs.Empty);
        }

        return LaunchResult.Started(processId, "Game started — have a good game.");
    }

    public void StopTracking()
    {
        lock (_gate)
        {
            foreach (var process in _running)
            {
                process.Exited -= OnExited;
                process.Dispose();
            }

            _running.Clear();
        }
    }

    /// <summary>Counts one client out, once, whichever of the exit event and the start check comes first.</summary>
    private void OnExited(object? sender, EventArgs e)
    {
        if (sender is not System.Diagnostics.Process process)
        {
            return;
        }

        int left;
        lock (_gate)
        {
            if (!_running.Remove(process))
            {
                return;
            }

            left = _running.Count;
        }

        process.Exited -= OnExited;
        process.Dispose();
        RunningCountChanged?.Invoke(this, EventArgs.Empty);
        if (left == 0)
        {
            GameExited?.Invoke(this, EventArgs.Empty);
        }
    }
}
