/*
 * Answers whether the game client for a given install folder is running. It first checks the
 * launcher's own record of a game it started. It then scans processes named Main and reports true
 * when one's executable is the install's Main.exe or any file under the install folder. When no
 * match is found but some Main process could not be inspected, the answer is still true, so an
 * unreadable process counts as possibly the client.
 */
using Launcher.Core.Abstractions;

namespace Launcher.Infrastructure.Process;

/// <summary>
/// Inno-independent probe: launcher-owned process, plus a process path check for <c>Main.exe</c> under InstallRoot.
/// </summary>
public sealed class GameClientProcessProbe : IGameClientProcessProbe
{
    private readonly IGameProcessLauncher _launcher;

    public GameClientProcessProbe(IGameProcessLauncher launcher) =>
        _launcher = launcher;

    public bool IsClientRunningForInstall(string installRoot)
    {
        // Without an install root, only the launcher's own record is consulted.
        if (string.IsNullOrWhiteSpace(installRoot))
            return _launcher.IsGameRunning;

        if (_launcher.IsGameRunning)
            return true;

        string rootFull;
        string mainExeFull;
        try
        {
            rootFull = Path.GetFullPath(installRoot.Trim());
            mainExeFull = Path.GetFullPath(Path.Combine(rootFull, "Main.exe"));
        }
        catch
        {
            return _launcher.IsGameRunning;
        }

        System.Diagnostics.Process[] procs;
        try
        {
            procs = System.Diagnostics.Process.GetProcessesByName("Main");
        }
        catch
        {
            // If processes cannot be enumerated, the client is reported as not running.
            return false;
        }

        var sawInaccessible = false;
        try
        {
            foreach (var p in procs)
            {
                string? path = null;
                try
                {
                    path = p.MainModule?.FileName;
                }
                catch
                {
                    sawInaccessible = true;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(path))
                {
                    sawInaccessible = true;
                    continue;
                }

                string full;
                try
                {
                    full = Path.GetFullPath(path);
                }
                catch
                {
                    sawInaccessible = true;
                    continue;
                }

                if (string.Equals(full, mainExeFull, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (IsUnderRoot(full, rootFull))
                    return true;
            }
        }
        finally
        {
            // The Process objects are disposed on every exit, including the early returns inside
            // the loop.
            foreach (var p in procs)
                p.Dispose();
        }

        // True here means there was no confirmed match, but at least one Main process had an
        // unreadable or unusable path.
        return sawInaccessible;
    }

    /// <summary>
    /// The appended separator stops a sibling folder from matching; for example, root C:\Game gives
    /// the prefix C:\Game\, which C:\Game2\Main.exe does not start with.
    /// </summary>
    private static bool IsUnderRoot(string filePath, string rootFull)
    {
        var prefix = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                     + Path.DirectorySeparatorChar;
        return filePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
