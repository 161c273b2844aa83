/*
 * The legacy presence check: the client is ready when its game folder holds Main.exe.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Infrastructure.Process;

public sealed class ClientIntegrityChecker : IClientIntegrityChecker
{
    public const string MainExeFileName = "Main.exe";

    public ClientIntegrityResult Check(string gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory))
        {
            return new ClientIntegrityResult { IsReady = false, Summary = $"Game folder not found: {gameDirectory}" };
        }

        return File.Exists(Path.Combine(gameDirectory, MainExeFileName))
            ? new ClientIntegrityResult { IsReady = true, Summary = $"{MainExeFileName} found in {gameDirectory}." }
            : new ClientIntegrityResult { IsReady = false, Summary = $"{MainExeFileName} is missing in {gameDirectory}." };
    }
}
