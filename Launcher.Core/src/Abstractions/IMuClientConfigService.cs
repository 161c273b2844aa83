/*
 * Applies LauncherSettings to the client configuration file whose path it exposes.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface IMuClientConfigService
{
    string ConfigFilePath { get; }

    void ApplyFromLauncherSettings(LauncherSettings settings);
}
