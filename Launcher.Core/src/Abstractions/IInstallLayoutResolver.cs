/*
 * Produces the InstallLayout the launcher works from, with no inputs passed in.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IInstallLayoutResolver
{
    InstallLayout Resolve();
}
