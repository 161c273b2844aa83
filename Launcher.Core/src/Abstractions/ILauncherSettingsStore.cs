/*
 * Loads and saves LauncherSettings, and exposes the path of the settings file it uses.
 */
using Launcher.Models;

namespace Launcher.Core.Abstractions;

public interface ILauncherSettingsStore
{
    string SettingsFilePath { get; }

    LauncherSettings Load();

    void Save(LauncherSettings settings);
}
