/*
 * Builds the game client's INI text and writes it to a fixed per-user path. The constructor
 * creates the folder and fixes the path. ApplyFromLauncherSettings starts from the existing file,
 * or from a built-in default when there is none. It normalizes each launcher value, then passes
 * the text through a chain of Upsert calls, each taking the previous result. Upsert finds a
 * section by regular expression and replaces or appends one key line. The finished text goes to a
 * temporary file that is then copied over the real one.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Launcher.Core.Abstractions;
using Launcher.Core.Validation;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Infrastructure.Config;

public sealed class MuClientConfigService : IMuClientConfigService
{
    private readonly ILogger<MuClientConfigService> _logger;

    public MuClientConfigService(ILogger<MuClientConfigService> logger)
    {
        _logger = logger;
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MuMain",
            "SyvaNia");
        // The folder is created here, so the later writes to the temporary file and the target
        // never fail for a missing directory.
        Directory.CreateDirectory(root);
        ConfigFilePath = Path.Combine(root, "config.ini");
    }

    public string ConfigFilePath { get; }

    public void ApplyFromLauncherSettings(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        string ini = File.Exists(ConfigFilePath)
            ? File.ReadAllText(ConfigFilePath, Encoding.UTF8)
            : BuildDefaultIni();

        // A failed or too-small parse, such as "800x400", falls back to 1280x720 as a pair, so one
        // dimension is never kept without the other.
        if (!TryParseResolution(settings.Resolution, out int width, out int height))
        {
            width = 1280;
            height = 720;
        }

        string mode = NormalizeWindowMode(settings.WindowMode);
        // Values outside 0..10 are clamped to that range: 15 becomes 10 and -3 becomes 0.
        int sound = Math.Clamp(settings.SoundVolume, 0, 10);
        int music = Math.Clamp(settings.MusicVolume, 0, 10);
        string lang = string.IsNullOrWhiteSpace(settings.ClientLanguage) ? "Eng" : settings.ClientLanguage.Trim();
        string locale = string.IsNullOrWhiteSpace(settings.UiLocale) ? "en" : settings.UiLocale.Trim();
        string vsync = settings.VSync ? "1" : "0";
        string host = string.IsNullOrWhiteSpace(settings.ServerHost) ? "localhost" : settings.ServerHost.Trim();
        // Zero or negative ports become 44406. Larger values pass through unchanged.
        int port = settings.ServerPort <= 0 ? ServerEndpointValidator.RequiredConnectPort : settings.ServerPort;

        // A section missing from the text is appended at the end. A new key is added at the end of
        // its section.
        ini = Upsert(ini, "Client", "Name", "SyvaNia");
        ini = Upsert(ini, "Window", "Width", width.ToString(CultureInfo.InvariantCulture));
        ini = Upsert(ini, "Window", "Height", height.ToString(CultureInfo.InvariantCulture));
        ini = Upsert(ini, "Window", "Mode", mode);
        ini = Upsert(ini, "Audio", "SoundVolume", sound.ToString(CultureInfo.InvariantCulture));
        ini = Upsert(ini, "Audio", "MusicVolume", music.ToString(CultureInfo.InvariantCulture));
        ini = Upsert(ini, "LOGIN", "Language", lang);
        ini = Upsert(ini, "UI", "Locale", locale);
        ini = Upsert(ini, "Render", "VSync", vsync);
        ini = Upsert(ini, "CONNECTION SETTINGS", "ServerIP", host);
        ini = Upsert(ini, "CONNECTION SETTINGS", "ServerPort", port.ToString(CultureInfo.InvariantCulture));

        string tmp = ConfigFilePath + ".tmp";
        // The text is written without a byte-order mark. The real file is overwritten only after
        // the full text has been written to the temporary copy.
        File.WriteAllText(tmp, ini, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Copy(tmp, ConfigFilePath, overwrite: true);
        File.Delete(tmp);

        _logger.LogInformation("Applied MuMain settings to {Path}", ConfigFilePath);
    }

    /// <summary>
    /// Line breaks are "\r\n" and there is no trailing newline. Upsert copes with that by adding a
    /// newline before appending.
    /// </summary>
    private static string BuildDefaultIni() =>
        "[Client]\r\nName=SyvaNia\r\n[LOGIN]\r\nRememberMe=0\r\nSavePassword=0\r\nLanguage=Eng\r\n" +
        "[Window]\r\nWidth=1280\r\nHeight=720\r\nMode=Windowed\r\n[Audio]\r\nSoundVolume=5\r\nMusicVolume=5\r\n" +
        "[CONNECTION SETTINGS]\r\nServerIP=localhost\r\nServerPort=44406\r\n[UI]\r\nLocale=en\r\nTranslateItemNames=1\r\n[Render]\r\nVSync=1\r\nBackend=default";

    private static string NormalizeWindowMode(string mode)
    {
        // A null mode becomes "Windowed". Any other unrecognized text also maps to "Windowed".
        string trimmed = (mode ?? "Windowed").Trim();
        if (trimmed.Equals("Fullscreen", StringComparison.OrdinalIgnoreCase))
        {
            return "Fullscreen";
        }

        if (trimmed.Equals("Borderless", StringComparison.OrdinalIgnoreCase))
        {
            return "Borderless";
        }

        return "Windowed";
    }

    private static bool TryParseResolution(string value, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The value is lowercased first, so "1920X1080", "1920x1080" and "1920×1080" all split
        // into two parts. A value such as "1x2x3" gives three parts and is rejected.
        string[] parts = value.Trim().ToLowerInvariant().Split(['x', '×']);
        if (parts.Length != 2)
        {
            return false;
        }

        return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
               && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
               && width >= 640
               && height >= 480;
    }

    private static string Upsert(string ini, string section, string key, string value)
    {
        string sectionHeader = "[" + section + "]";
        string line = key + "=" + value;
        // The section name matches case-insensitively. The lazy body runs up to the next line that
        // starts with "[" or to the end of the text.
        Regex sectionRegex = new(
            "^\\[" + Regex.Escape(section) + "\\]\\s*\\r?\\n(?<body>.*?)(?=^\\[|\\z)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);

        Match match = sectionRegex.Match(ini);
        if (!match.Success)
        {
            if (ini.Length > 0 && !ini.EndsWith('\n'))
            {
                ini += Environment.NewLine;
            }

            return ini + sectionHeader + Environment.NewLine + line + Environment.NewLine;
        }

        string body = match.Groups["body"].Value;
        // The key must begin a line and be followed by optional spaces and "=". This keeps "Width"
        // from matching "WidthX=". Only the first matching line is replaced, up to but not
        // including its line break, so a "\r\n" line keeps its "\r".
        Regex keyRegex = new(
            "^" + Regex.Escape(key) + "\\s*=[^\\r\\n]*",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);

        if (keyRegex.IsMatch(body))
        {
            body = keyRegex.Replace(body, line, 1);
        }
        else
        {
            if (body.Length > 0 && !body.EndsWith('\n'))
            {
                body += Environment.NewLine;
            }

            body += line + Environment.NewLine;
        }

        // The header is rewritten in the casing given by the caller, followed by the rebuilt body.
        // Text before and after the section is kept.
        return ini[..match.Index] + sectionHeader + Environment.NewLine + body + ini[(match.Index + match.Length)..];
    }
}
