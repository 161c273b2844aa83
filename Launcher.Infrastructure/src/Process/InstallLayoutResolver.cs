/*
 * The default game folder is the folder of the running launcher: the client sits next to it.
 */
using Launcher.Core.Abstractions;
using Launcher.Models;

namespace Launcher.Infrastructure.Process;

public sealed class InstallLayoutResolver : IInstallLayoutResolver
{
    public InstallLayout Resolve() => new()
    {
        DefaultGameDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)),
    };
}
