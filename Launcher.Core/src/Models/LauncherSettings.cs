/*
 * The launcher's editable settings, stored as camelCase JSON by JsonLauncherSettingsStore, and the
 * install layout the launcher works from. The defaults match the fallbacks the settings store
 * writes when a value is blank.
 */
using Launcher.Core.Validation;

namespace Launcher.Models;

/// <summary>Player and channel settings read by the launcher on start and after the settings dialog.</summary>
public sealed class LauncherSettings
{
    /// <summary>Game folder; blank means the folder of the running launcher.</summary>
    public string GamePath { get; set; } = string.Empty;

    /// <summary>Connect Server host passed to the client as <c>/u&lt;host&gt;</c>.</summary>
    public string ServerHost { get; set; } = "203.0.113.10";

    /// <summary>Connect Server port passed to the client as <c>/p&lt;port&gt;</c>.</summary>
    public int ServerPort { get; set; } = ServerEndpointValidator.RequiredConnectPort;

    public string WindowMode { get; set; } = "Windowed";

    public string Resolution { get; set; } = "1280x720";

    public string ClientLanguage { get; set; } = "Eng";

    public string UiLocale { get; set; } = "en";

    /// <summary>0 to 10.</summary>
    public int SoundVolume { get; set; } = 5;

    /// <summary>0 to 10.</summary>
    public int MusicVolume { get; set; } = 5;

    public bool VSync { get; set; } = true;

    public string WebsiteUrl { get; set; } = "http://syvania.example/";

    /// <summary>Version shown until a verified Manifest supplies its own.</summary>
    public string ClientDisplayVersion { get; set; } = "1.47.0";

    /// <summary>Update channel root holding manifest.json, manifest.json.sig and the files; ends with '/'.</summary>
    public string UpdateBaseUrl { get; set; } = "https://updates.syvania.example/syvania/release/";

    public bool AllowInsecureHttpUpdates { get; set; }

    public bool AllowUnsignedReleaseUpdates { get; set; }
}

/// <summary>Where the launcher looks for the client when no game path is set.</summary>
public sealed class InstallLayout
{
    public string DefaultGameDirectory { get; init; } = string.Empty;
}
