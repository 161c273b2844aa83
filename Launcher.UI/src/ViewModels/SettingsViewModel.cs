/*
 * Reads the stored launcher settings once when the dialog is created and copies the
 * player-editable values into bindable properties. The Save command builds a new settings object
 * from those properties and from values kept from the loaded copy. It writes that object through
 * the store and then applies it to the client configuration. Status text and the dialog-result
 * flag report the outcome, and the optional callback runs only after both writes succeed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Core.Validation;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.UI.ViewModels;

/// <summary>
/// Edits player display and audio settings, persists them and applies them to the client configuration.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ILauncherSettingsStore _store;
    private readonly IMuClientConfigService _muConfig;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly Action? _onSaved;
    /// <summary>
    /// Snapshot read once in the constructor; Save copies every field the dialog does not edit from
    /// it, so store changes made while the dialog is open are overwritten.
    /// </summary>
    private readonly LauncherSettings _existing;

    [ObservableProperty]
    private string windowMode = "Windowed";

    [ObservableProperty]
    private string resolution = "1280x720";

    [ObservableProperty]
    private string clientLanguage = "Eng";

    [ObservableProperty]
    private string uiLocale = "en";

    [ObservableProperty]
    private double soundVolume = 5;

    [ObservableProperty]
    private double musicVolume = 5;

    [ObservableProperty]
    private bool vSync = true;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private bool dialogResultOk;

    /// <summary>
    /// Fixed choices for the pickers; the constructor assigns stored values without checking that
    /// they appear in these lists.
    /// </summary>
    public IReadOnlyList<string> WindowModes { get; } =
        ["Windowed", "Fullscreen", "Borderless"];

    public IReadOnlyList<string> Resolutions { get; } =
        ["1024x768", "1280x720", "1280x800", "1366x768", "1440x900", "1600x900", "1680x1050", "1920x1080", "2560x1440"];

    public IReadOnlyList<string> ClientLanguages { get; } = ["Eng", "Por", "Spn"];

    public IReadOnlyList<string> UiLocales { get; } = ["en", "ru", "de", "pt", "es", "zh-CN"];

    public SettingsViewModel(
        ILauncherSettingsStore store,
        IMuClientConfigService muConfig,
        ILogger<SettingsViewModel> logger,
        Action? onSaved = null)
    {
        _store = store;
        _muConfig = muConfig;
        _logger = logger;
        _onSaved = onSaved;
        // Loading is not wrapped in a try, so a store failure escapes the constructor and no
        // dialog is built.
        _existing = _store.Load();

        WindowMode = _existing.WindowMode;
        Resolution = _existing.Resolution;
        ClientLanguage = _existing.ClientLanguage;
        UiLocale = _existing.UiLocale;
        SoundVolume = _existing.SoundVolume;
        MusicVolume = _existing.MusicVolume;
        VSync = _existing.VSync;
        StatusText = "Player display and audio options.";
    }

    [RelayCommand]
    private void Save()
    {
        // Rounding before clamping turns a slider value of 7.6 into 8 and 12 into 10; Math.Round
        // rounds halves to even, so 4.5 becomes 4.
        var sound = (int)Math.Clamp(Math.Round(SoundVolume), 0, 10);
        var music = (int)Math.Clamp(Math.Round(MusicVolume), 0, 10);
        // Blank host, website or display version and a non-positive port are replaced with
        // defaults; update values are carried over unchanged.
        var updated = new LauncherSettings
        {
            GamePath = _existing.GamePath,
            ServerHost = string.IsNullOrWhiteSpace(_existing.ServerHost) ? "127.127.127.127" : _existing.ServerHost,
            ServerPort = _existing.ServerPort <= 0 ? ServerEndpointValidator.RequiredConnectPort : _existing.ServerPort,
            WindowMode = WindowMode,
            Resolution = Resolution,
            ClientLanguage = ClientLanguage,
            UiLocale = UiLocale,
            SoundVolume = sound,
            MusicVolume = music,
            VSync = VSync,
            WebsiteUrl = string.IsNullOrWhiteSpace(_existing.WebsiteUrl) ? "http://launcher.example/" : _existing.WebsiteUrl,
            ClientDisplayVersion = string.IsNullOrWhiteSpace(_existing.ClientDisplayVersion)
                ? "1.47.0"
                : _existing.ClientDisplayVersion,
            UpdateBaseUrl = _existing.UpdateBaseUrl,
            AllowInsecureHttpUpdates = _existing.AllowInsecureHttpUpdates,
            AllowUnsignedReleaseUpdates = _existing.AllowUnsignedReleaseUpdates
        };

        if (updated.ServerPort != ServerEndpointValidator.RequiredConnectPort)
        {
            updated.ServerPort = ServerEndpointValidator.RequiredConnectPort;
        }

        try
        {
            // The store is written first, so if applying to the client fails the settings stay
            // saved while the status reports failure and the callback never runs.
            _store.Save(updated);
            _muConfig.ApplyFromLauncherSettings(updated);
            StatusText = "Settings saved.";
            _logger.LogInformation("Settings saved by user");
            DialogResultOk = true;
            _onSaved?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            StatusText = "Could not save settings.";
        }
    }
}
