/*
 * Keeps launcher settings in one camel-case JSON file and normalizes them on every read and write.
 * The file path is chosen once, at construction. An existing launcher-settings.json next to the
 * executable wins; otherwise the per-user local application data folder is used. Load writes a
 * default file when none exists and returns defaults on any read or parse error. Save normalizes
 * the caller's object in place before writing. A single lock serializes loads and saves within an
 * instance.
 */
using Launcher.Core.Abstractions;
using Launcher.Core.Validation;
using Launcher.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Launcher.Infrastructure.Settings;

public sealed class JsonLauncherSettingsStore : ILauncherSettingsStore
{
    private const string DefaultConnectHost = "203.0.113.10";
    /// <summary>
    /// Comments and trailing commas are tolerated, so hand-edited files still parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly object _gate = new();
    private readonly ILogger<JsonLauncherSettingsStore> _logger;

    public JsonLauncherSettingsStore(ILogger<JsonLauncherSettingsStore> logger)
    {
        _logger = logger;
        // The path is fixed for the lifetime of the instance. A portable file created later is
        // picked up only by a new instance.
        SettingsFilePath = ResolveSettingsPath();
        var directory = Path.GetDirectoryName(SettingsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }

    public string SettingsFilePath { get; }

    public LauncherSettings Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(SettingsFilePath))
                {
                    var defaults = new LauncherSettings();
                    // The default object is written as it is, without passing through Normalize.
                    SaveUnlocked(defaults);
                    _logger.LogInformation("Created default settings at {Path}", SettingsFilePath);
                    return defaults;
                }

                var json = File.ReadAllText(SettingsFilePath);
                // A JSON literal null deserializes to null and is replaced with a fresh default
                // object.
                var loaded = JsonSerializer.Deserialize<LauncherSettings>(json, JsonOptions) ?? new LauncherSettings();
                Normalize(loaded);
                return loaded;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load settings from {Path}; using defaults", SettingsFilePath);
                // The error is not rethrown, and the unreadable file is left in place until the
                // next Save overwrites it.
                return new LauncherSettings();
            }
        }
    }

    public void Save(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_gate)
        {
            // Normalize mutates the caller's instance, so after Save the caller sees the trimmed
            // and defaulted values.
            Normalize(settings);
            SaveUnlocked(settings);
        }
    }

    /// <summary>
    /// The caller must hold _gate. The JSON is first written in full to a .tmp sibling, which is
    /// then copied over the settings file and deleted.
    /// </summary>
    private void SaveUnlocked(LauncherSettings settings)
    {
        var directory = Path.GetDirectoryName(SettingsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        var tempPath = SettingsFilePath + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Copy(tempPath, SettingsFilePath, overwrite: true);
        File.Delete(tempPath);
        _logger.LogInformation("Saved settings to {Path}", SettingsFilePath);
    }

    private static string ResolveSettingsPath()
    {
        // Portable next to the running launcher executable.
        var launcherDir = ResolveLauncherDirectory();
        // The portable location is used only when the settings file already exists there.
        if (!string.IsNullOrWhiteSpace(launcherDir))
        {
            var portablePath = Path.Combine(launcherDir, "launcher-settings.json");
            if (File.Exists(portablePath))
                return portablePath;
        }

        // Fallback: legacy per-user AppData location.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "SyvaNia", "launcher-settings.json");
    }

    /// <summary>
    /// Tries Environment.ProcessPath, then the current process's main module file, then
    /// AppContext.BaseDirectory. It returns the first directory found, as a full path.
    /// </summary>
    private static string ResolveLauncherDirectory()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            var dir = Path.GetDirectoryName(processPath);
            if (!string.IsNullOrWhiteSpace(dir))
                return Path.GetFullPath(dir);
        }

        using var current = System.Diagnostics.Process.GetCurrentProcess();
        var mainModulePath = current.MainModule?.FileName;
        if (!string.IsNullOrWhiteSpace(mainModulePath))
        {
            var dir = Path.GetDirectoryName(mainModulePath);
            if (!string.IsNullOrWhiteSpace(dir))
                return Path.GetFullPath(dir);
        }

        return Path.GetFullPath(AppContext.BaseDirectory);
    }

    private static void Normalize(LauncherSettings settings)
    {
        settings.ServerHost = string.IsNullOrWhiteSpace(settings.ServerHost)
            ? DefaultConnectHost
            : settings.ServerHost.Trim();
        settings.GamePath = settings.GamePath?.Trim() ?? string.Empty;
        settings.WindowMode = string.IsNullOrWhiteSpace(settings.WindowMode)
            ? "Windowed"
            : settings.WindowMode.Trim();
        settings.Resolution = string.IsNullOrWhiteSpace(settings.Resolution)
            ? "1280x720"
            : settings.Resolution.Trim();
        settings.ClientLanguage = string.IsNullOrWhiteSpace(settings.ClientLanguage)
            ? "Eng"
            : settings.ClientLanguage.Trim();
        settings.UiLocale = string.IsNullOrWhiteSpace(settings.UiLocale)
            ? "en"
            : settings.UiLocale.Trim();
        // Both volumes are clamped to 0..10; for example, 15 becomes 10 and -3 becomes 0.
        settings.SoundVolume = Math.Clamp(settings.SoundVolume, 0, 10);
        settings.MusicVolume = Math.Clamp(settings.MusicVolume, 0, 10);
        settings.WebsiteUrl = NormalizeWebsiteUrl(settings.WebsiteUrl);
        settings.UpdateBaseUrl = settings.UpdateBaseUrl?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(settings.UpdateBaseUrl))
            settings.UpdateBaseUrl = "https://updates.syvania.example/syvania/release/";
        // The base URL always ends with a slash, so relative update paths append cleanly; a value
        // ending in release becomes release/.
        if (!string.IsNullOrWhiteSpace(settings.UpdateBaseUrl) && !settings.UpdateBaseUrl.EndsWith('/'))
            settings.UpdateBaseUrl += "/";

        // Zero or negative ports become 44406, the same fallback the TCP status probe uses.
        if (settings.ServerPort <= 0)
            settings.ServerPort = ServerEndpointValidator.RequiredConnectPort;
    }

    private static string NormalizeWebsiteUrl(string? url)
    {
        // A blank URL gets the default site, and a URL containing the old host marker is replaced
        // with that default. Anything else is only trimmed.
        if (string.IsNullOrWhiteSpace(url)) return "http://syvania.example/";

        var trimmed = url.Trim();
        // Migrate from the old (dead) default host if the user never changed it.
        if (trimmed.Contains("syvania-legacy.example", StringComparison.OrdinalIgnoreCase))
            return "http://syvania.example/";

        return trimmed;
    }
}
