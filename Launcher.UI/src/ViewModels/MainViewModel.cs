/*
 * Drives the launcher's main window. It loads settings, shows server status, checks the client
 * files against the manifest, and turns the results into button states and status text. Play,
 * repair and verify each call the orchestrator with a fresh cancellation token and a Progress
 * callback that updates the bound properties. Each one ends with UpdateCommandStates, which works
 * out what is enabled from the busy flags, the last verification result and whether a game process
 * is running. Process events arrive through the dispatcher, and after a launcher self-update the
 * view model starts the new executable and shuts the application down.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Abstractions;
using Launcher.Core.Services;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ILaunchOrchestrator _orchestrator;
    private readonly ILauncherSettingsStore _settingsStore;
    private readonly IServerStatusProvider _serverStatusProvider;
    private readonly IGameProcessLauncher _processLauncher;
    /// <summary>
    /// Reports whether a client from a given install root is running. It is consulted before play,
    /// before repair and every time command states are recomputed.
    /// </summary>
    private readonly IGameClientProcessProbe _processProbe;
    private readonly IInstallLayoutResolver _layoutResolver;
    private readonly ILauncherSelfUpdateService _launcherSelfUpdate;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Captured at construction so that process-launcher events raised on other threads can be
    /// posted back to the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// ReloadSettings replaces this whole object. Every resolve and channel check reads the current
    /// instance, so a reload changes paths and the update channel for all later commands.
    /// </summary>
    private LauncherSettings _settings;

    [ObservableProperty]
    private string brandTitle;

    [ObservableProperty]
    private string brandSubtitle;

    [ObservableProperty]
    private string clientVersionText;

    [ObservableProperty]
    private string websiteUrl;

    [ObservableProperty]
    private string playButtonText;

    [ObservableProperty]
    private string clientStatusText;

    [ObservableProperty]
    private string serverStatusText;

    [ObservableProperty]
    private Brush serverStatusBrush = Brushes.Gray;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private string resolvedGamePath;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isGameRunning;

    [ObservableProperty]
    private bool canPlay = true;

    [ObservableProperty]
    private bool isVerifying;

    [ObservableProperty]
    private bool isRepairing;

    [ObservableProperty]
    private bool canVerify = true;

    [ObservableProperty]
    private bool canRepair;

    [ObservableProperty]
    private bool canCancelRepair;

    [ObservableProperty]
    private bool showRepair;

    [ObservableProperty]
    private bool showCancelRepair;

    [ObservableProperty]
    private double verifyProgress;

    [ObservableProperty]
    private string verifyProgressText = string.Empty;

    [ObservableProperty]
    private string repairPhaseText = string.Empty;

    /// <summary>
    /// Each source is cancelled and disposed before it is replaced, so starting a new verify stops
    /// the previous one.
    /// </summary>
    private CancellationTokenSource? _verifyCts;
    /// <summary>
    /// PlayAsync and RepairClientAsync share this source, and CancelRepair cancels whichever of
    /// them is running.
    /// </summary>
    private CancellationTokenSource? _repairCts;
    /// <summary>
    /// Holds the last verification that was not cancelled. While it is null, UpdateCommandStates
    /// can enable neither Play nor Repair.
    /// </summary>
    private ManifestVerificationResult? _lastVerify;

    public MainViewModel(
        ILaunchOrchestrator orchestrator,
        ILauncherSettingsStore settingsStore,
        IServerStatusProvider serverStatusProvider,
        IGameProcessLauncher processLauncher,
        IGameClientProcessProbe processProbe,
        IInstallLayoutResolver layoutResolver,
        ILauncherSelfUpdateService launcherSelfUpdate,
        ILogger<MainViewModel> logger)
    {
        _orchestrator = orchestrator;
        _settingsStore = settingsStore;
        _serverStatusProvider = serverStatusProvider;
        _processLauncher = processLauncher;
        _processProbe = processProbe;
        _layoutResolver = layoutResolver;
        _launcherSelfUpdate = launcherSelfUpdate;
        _logger = logger;
        // Application.Current must already exist, so this view model can only be built after the
        // WPF application object.
        _dispatcher = Application.Current.Dispatcher;

        _settings = _settingsStore.Load();

        // These handlers stay subscribed until RelaunchUpdatedLauncher removes them just before
        // shutdown.
        _processLauncher.GameExited += OnGameExited;
        _processLauncher.RunningCountChanged += OnRunningCountChanged;

        BrandTitle = "SyvaNia";
        BrandSubtitle = "Season 6 Episode 3 · X10";
        ClientVersionText = $"Ver. {_settings.ClientDisplayVersion}";
        WebsiteUrl = _settings.WebsiteUrl;
        PlayButtonText = "START GAME";
        ClientStatusText = "Checking client…";
        ServerStatusText = "Status: …";
        // The same neutral grey is used later for an unknown or failed server status.
        ServerStatusBrush = new SolidColorBrush(Color.FromRgb(138, 132, 120));
        StatusMessage = "Launcher started — have a good game.";
        ResolvedGamePath = _orchestrator.ResolveGameDirectory(_settings);
        VerifyProgress = 0;
        VerifyProgressText = string.Empty;
        RepairPhaseText = string.Empty;
        // Sets the play button text and running state from the process probe before any
        // verification has run.
        RefreshRunningGameUi();
    }

    /// <summary>
    /// Meant to run once after construction. The steps run in order: refresh settings-based text,
    /// clean up a leftover self-update backup, fetch server status, then verify. Each await resumes
    /// on the UI thread (ConfigureAwait(true)) because the next step sets bound properties.
    /// </summary>
    public async Task InitializeAsync()
    {
        RefreshFromSettings();
        try
        {
            // A cleanup failure is only logged at debug level and does not stop the status fetch
            // or the client check.
            _launcherSelfUpdate.CleanupStaleBackup(_orchestrator.ResolveInstallRoot(_settings));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Launcher .old cleanup skipped");
        }

        // Verification starts only after the server status call has finished, so the two never
        // overlap here.
        await RefreshServerStatusAsync().ConfigureAwait(true);
        await RunManifestVerifyAsync().ConfigureAwait(true);
    }

    public void ReloadSettings()
    {
        _settings = _settingsStore.Load();
        RefreshFromSettings();
        // Both refreshes are fire-and-forget. RunManifestVerifyAsync itself cancels a verify still
        // in flight and returns at once if a repair is running.
        _ = RefreshServerStatusAsync();
        _ = RunManifestVerifyAsync();
    }

    private void RefreshFromSettings()
    {
        // The manifest version can later replace this text in ApplyVerifyResult.
        ClientVersionText = $"Ver. {_settings.ClientDisplayVersion}";
        WebsiteUrl = _settings.WebsiteUrl;
        ResolvedGamePath = _orchestrator.ResolveGameDirectory(_settings);
    }

    [RelayCommand]
    private async Task PlayAsync()
    {
        // Ignores the call while another operation is active, whatever CanPlay currently shows.
        if (IsBusy || IsVerifying || IsRepairing)
        {
            return;
        }

        // A fresh source lets CancelRepair stop the update step of this launch.
        _repairCts?.Cancel();
        _repairCts?.Dispose();
        _repairCts = new CancellationTokenSource();
        var cancel = _repairCts.Token;

        var installRoot = _orchestrator.ResolveInstallRoot(_settings);
        var alreadyRunning = _processProbe.IsClientRunningForInstall(installRoot);
        // Updates are checked only when a channel is configured and no client from this install is
        // running. For example, with UpdateBaseUrl set and one window open, shouldCheckUpdates is
        // false and the message reads "Starting another game window…".
        var shouldCheckUpdates = !string.IsNullOrWhiteSpace(_settings.UpdateBaseUrl) && !alreadyRunning;

        try
        {
            IsBusy = true;
            CanPlay = false;
            CanVerify = false;
            CanRepair = false;

            // Stays null when no update check runs, so in that case the orchestrator gets no
            // progress reporter.
            IProgress<ClientRepairProgress>? repairProgress = null;
            if (shouldCheckUpdates)
            {
                IsRepairing = true;
                CanCancelRepair = true;
                ShowCancelRepair = true;
                ShowRepair = false;
                VerifyProgress = 0;
                RepairPhaseText = ClientRepairPhase.Checking.ToString();
                ClientStatusText = "Updating…";
                StatusMessage = "Checking CDN for client updates…";
                repairProgress = CreateRepairProgress();
            }
            else if (alreadyRunning)
            {
                StatusMessage = "Starting another game window…";
            }
            else
            {
                StatusMessage = "Starting game…";
            }

            var result = await _orchestrator.LaunchAsync(_settings, repairProgress, cancel).ConfigureAwait(true);
            // A required launcher restart is handled before success or failure. The game is not
            // started here, and the app shuts down if the relaunch succeeds.
            if (result.RequiresLauncherRestart)
            {
                StatusMessage = result.UserMessage;
                ClientStatusText = "Restarting…";
                RepairPhaseText = ClientRepairPhase.RestartRequired.ToString();
                RelaunchUpdatedLauncher(result.NewLauncherPath);
                return;
            }

            if (!result.Success)
            {
                StatusMessage = result.UserMessage;
                if (!string.IsNullOrWhiteSpace(result.TechnicalDetail))
                {
                    _logger.LogWarning("Launch failed detail: {Detail}", result.TechnicalDetail);
                }

                return;
            }

            // Switches the button to "START ANOTHER" and the status to the running count; the
            // launcher window stays open.
            RefreshRunningGameUi();
            StatusMessage = result.UserMessage;
            _logger.LogInformation("Started Main.exe (pid {Pid}); launcher stays open for multi-instance", result.ProcessId);
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelRepair cancels the token during the update step.
            StatusMessage = "Update cancelled — game was not started.";
            ClientStatusText = "Cancelled";
            RepairPhaseText = ClientRepairPhase.Cancelled.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected launch failure");
            StatusMessage = "Unexpected error while starting the game.";
        }
        finally
        {
            // Clears the flags the try block set, then UpdateCommandStates recomputes CanPlay,
            // CanVerify and CanRepair, including on the early returns.
            IsBusy = false;
            IsRepairing = false;
            CanCancelRepair = false;
            UpdateCommandStates();
        }
    }

    [RelayCommand]
    private async Task VerifyClientAsync()
    {
        // Always forces a full re-hash, which also changes the status texts to "Deep verify" and
        // "Re-hashing all client files…".
        await RunManifestVerifyAsync(forceFullHash: true).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RepairClientAsync()
    {
        if (IsBusy || IsVerifying || IsRepairing)
        {
            return;
        }

        var installRoot = _orchestrator.ResolveInstallRoot(_settings);
        // A running client is reported before a missing update channel.
        if (_processProbe.IsClientRunningForInstall(installRoot))
        {
            ClientStatusText = "Repair blocked";
            StatusMessage = "Close all game windows before repairing the client.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.UpdateBaseUrl))
        {
            ClientStatusText = "Repair unavailable";
            StatusMessage = "Update channel is not configured for this install.";
            return;
        }

        // A fresh source gives CancelRepair a token bound to this repair.
        _repairCts?.Cancel();
        _repairCts?.Dispose();
        _repairCts = new CancellationTokenSource();
        var token = _repairCts.Token;

        IsRepairing = true;
        CanPlay = false;
        CanRepair = false;
        CanVerify = false;
        CanCancelRepair = true;
        ShowCancelRepair = true;
        ShowRepair = false;
        VerifyProgress = 0;
        RepairPhaseText = ClientRepairPhase.Checking.ToString();
        ClientStatusText = "Repairing…";
        StatusMessage = "Repairing client files…";

        var progress = CreateRepairProgress();

        try
        {
            var result = await _orchestrator.RepairClientAsync(_settings, progress, token).ConfigureAwait(true);
            // These texts can be overwritten below, by ApplyVerifyResult and by
            // UpdateCommandStates in finally.
            RepairPhaseText = result.Phase.ToString();
            ClientStatusText = PhaseToStatus(result.Phase);
            StatusMessage = result.Summary;

            // Either flag triggers the relaunch, and the application shuts down if it succeeds.
            if (result.RequiresLauncherRestart || result.Phase == ClientRepairPhase.RestartRequired)
            {
                ClientStatusText = "Restarting…";
                RelaunchUpdatedLauncher(result.NewLauncherPath);
                return;
            }

            if (result.FinalVerification is not null)
            {
                // The post-repair check replaces _lastVerify, so UpdateCommandStates in finally
                // bases Play and Repair on the repaired state.
                _lastVerify = result.FinalVerification;
                ApplyVerifyResult(result.FinalVerification);
                // Restores the phase status, because ApplyVerifyResult may have replaced it.
                ClientStatusText = PhaseToStatus(result.Phase);
                if (result.Phase is ClientRepairPhase.UpToDate or ClientRepairPhase.Complete)
                {
                    ClientStatusText = result.Phase is ClientRepairPhase.UpToDate ? "Ready" : "Completed";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Raised when CancelRepair cancels the token; this block then writes the final status.
            ClientStatusText = "Cancelled";
            RepairPhaseText = ClientRepairPhase.Cancelled.ToString();
            StatusMessage = "Repair cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Repair failed");
            ClientStatusText = "Failed";
            RepairPhaseText = ClientRepairPhase.Failed.ToString();
            StatusMessage = "Repair failed unexpectedly.";
            CanPlay = false;
        }
        finally
        {
            IsRepairing = false;
            CanCancelRepair = false;
            UpdateCommandStates();
            // Fills the bar only when the kept result can start. For example, a repair that stops
            // at 40 of 50 files leaves the bar at 80 unless _lastVerify is startable.
            if (VerifyProgress < 100 && _lastVerify is not null && !_lastVerify.WasCancelled && _lastVerify.CanStart)
            {
                VerifyProgress = 100;
            }
        }
    }

    [RelayCommand]
    private void CancelRepair()
    {
        // Does nothing unless a repair or an update-before-launch is running. Cancel only requests
        // a stop, and the running operation's catch block writes the final status.
        if (!IsRepairing)
        {
            return;
        }

        _repairCts?.Cancel();
        StatusMessage = "Cancelling repair…";
        RepairPhaseText = ClientRepairPhase.Cancelled.ToString();
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        OpenUrl(ResolveWebsiteUrl());
    }

    [RelayCommand]
    private void OpenRegister()
    {
        // Trimming first means a base that ends in a slash still gets exactly one slash before
        // "register".
        var baseUrl = ResolveWebsiteUrl().TrimEnd('/');
        OpenUrl($"{baseUrl}/register");
    }

    private string ResolveWebsiteUrl()
    {
        // A blank setting falls back to a fixed address, and any address that contains the second
        // fixed host text is replaced by the same fallback (case-insensitive).
        var url = string.IsNullOrWhiteSpace(WebsiteUrl) ? "http://game-portal.example/" : WebsiteUrl;
        if (url.Contains("old-portal.example", StringComparison.OrdinalIgnoreCase))
        {
            return "http://game-portal.example/";
        }

        return url;
    }

    private void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute set to true, the operating system opens the address in the
            // default handler; without it, .NET treats the string as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open URL {Url}", url);
            StatusMessage = "Could not open the website.";
        }
    }

    [RelayCommand]
    private async Task RefreshServerStatusAsync()
    {
        try
        {
            // Availability values other than Online and Offline show the neutral grey. Any
            // exception leaves a readable message instead of failing the command.
            var status = await _serverStatusProvider.GetStatusAsync().ConfigureAwait(true);
            ServerStatusText = status.DisplayText;
            ServerStatusBrush = status.Availability switch
            {
                ServerAvailability.Online => new SolidColorBrush(Color.FromRgb(47, 214, 123)),
                ServerAvailability.Offline => new SolidColorBrush(Color.FromRgb(211, 90, 90)),
                _ => new SolidColorBrush(Color.FromRgb(138, 132, 120))
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Server status refresh failed");
            ServerStatusText = "Server status unavailable";
            ServerStatusBrush = new SolidColorBrush(Color.FromRgb(138, 132, 120));
        }
    }

    private async Task RunManifestVerifyAsync(bool forceFullHash = false)
    {
        // Skips the whole check during a repair, because the repair result brings its own final
        // verification.
        if (IsRepairing)
        {
            return;
        }

        _verifyCts?.Cancel();
        _verifyCts?.Dispose();
        _verifyCts = new CancellationTokenSource();
        var token = _verifyCts.Token;

        IsVerifying = true;
        CanPlay = false;
        CanRepair = false;
        CanVerify = false;
        ShowRepair = false;
        VerifyProgress = 0;
        VerifyProgressText = "Checking…";
        RepairPhaseText = ClientRepairPhase.Checking.ToString();
        ClientStatusText = forceFullHash ? "Deep verify" : "Checking client";
        StatusMessage = forceFullHash ? "Re-hashing all client files…" : "Checking client files…";

        // Progress<T> created on the UI thread posts its callbacks there, so the lambda can set
        // bound properties. For example, 30 of 120 checked gives 25 and "30/120". When TotalCount
        // is zero, the phase text is shown instead and no division happens.
        var progress = new Progress<ManifestVerificationProgress>(p =>
        {
            if (p.TotalCount > 0)
            {
                VerifyProgress = 100.0 * p.CheckedCount / p.TotalCount;
                VerifyProgressText = $"{p.CheckedCount}/{p.TotalCount}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                {
                    StatusMessage = $"Checking {p.CurrentPath}";
                }
            }
            else if (!string.IsNullOrWhiteSpace(p.Phase))
            {
                VerifyProgressText = p.Phase;
            }
        });

        try
        {
            var result = await _orchestrator.VerifyManifestAsync(_settings, progress, token, forceFullHash).ConfigureAwait(true);
            // Also covers a cancel that arrives after the orchestrator returns. Cancelled results
            // never replace _lastVerify, and a run that a newer check cancelled leaves the texts to it.
            if (token.IsCancellationRequested || result.WasCancelled)
            {
                if (token == _verifyCts.Token)
                {
                    ClientStatusText = "Cancelled";
                    StatusMessage = result.Summary;
                }

                return;
            }

            _lastVerify = result;
            // The path the check actually used replaces the path shown at startup.
            ResolvedGamePath = result.InstallRoot;
            ApplyVerifyResult(result);

            // Runs only after a completed check that was not cancelled; its return value is not
            // used here.
            _layoutResolver.Resolve();
        }
        catch (OperationCanceledException)
        {
            if (token == _verifyCts.Token)
            {
                ClientStatusText = "Cancelled";
                StatusMessage = "Client check cancelled.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manifest verification failed");
            ClientStatusText = "Failed";
            StatusMessage = "Could not verify client files.";
            CanPlay = false;
        }
        finally
        {
            // A run that a newer check cancelled leaves the flags and the bar to that check.
            if (token == _verifyCts.Token)
            {
                IsVerifying = false;
                UpdateCommandStates();
                // _lastVerify may still hold an earlier run's result when this run failed or was
                // cancelled, and the bar is filled from it.
                if (VerifyProgress < 100 && _lastVerify is not null && !_lastVerify.WasCancelled)
                {
                    VerifyProgress = 100;
                }
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: a trust failure first, then the fallback case where no manifest
    /// loaded but the client can start, then a missing or invalid manifest, and finally file
    /// counts. For example, CanStart false with 2 missing and 1 modified shows "missing 2 ·
    /// modified 1".
    /// </summary>
    private void ApplyVerifyResult(ManifestVerificationResult result)
    {
        if (!result.TrustOk)
        {
            ClientStatusText = "Update required";
            StatusMessage = PlayerFacingVerifyMessage(result);
            return;
        }

        if (!result.ManifestLoaded && result.IsLabTrustFallback && result.CanStart)
        {
            ClientStatusText = "Ready";
            RepairPhaseText = ClientRepairPhase.UpToDate.ToString();
            StatusMessage = "Client ready — have a good game.";
            VerifyProgressText = "100%";
            return;
        }

        if (!result.ManifestLoaded || !result.ManifestValid)
        {
            ClientStatusText = "Update required";
            StatusMessage = PlayerFacingVerifyMessage(result);
            return;
        }

        // A blank manifest version keeps the version taken from settings.
        ClientVersionText = string.IsNullOrWhiteSpace(result.ManifestVersion)
            ? ClientVersionText
            : $"Ver. {result.ManifestVersion}";

        ClientStatusText = result.CanStart ? "Ready" : "Repair required";
        RepairPhaseText = result.CanStart ? ClientRepairPhase.UpToDate.ToString() : ClientRepairPhase.RepairRequired.ToString();
        StatusMessage = result.CanStart
            ? "Client ready — have a good game."
            : "Some client files need repair.";

        VerifyProgressText = result.CanStart
            ? "100%"
            : $"missing {result.MissingCount} · modified {result.ModifiedCount}";
    }

    private string PlayerFacingVerifyMessage(ManifestVerificationResult result)
    {
        // Uses TrustSummary, then Summary, then empty text. The missing-executable check comes
        // before any text matching.
        var trust = result.TrustSummary ?? result.Summary ?? string.Empty;
        // Uses the shown path, which a completed verify sets to the result's install root.
        if (!File.Exists(Path.Combine(ResolvedGamePath, "Main.exe")))
        {
            return "Client not found next to the launcher. Run SyvaNia Setup, or start MellaDex from the game folder.";
        }

        // Case-insensitive phrase matches choose the missing-manifest advice. The advice depends
        // on whether an update channel is configured.
        if (trust.Contains("no root manifest", StringComparison.OrdinalIgnoreCase) ||
            trust.Contains("no trusted Manifest", StringComparison.OrdinalIgnoreCase) ||
            trust.Contains("no active.gen", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(_settings.UpdateBaseUrl))
            {
                return "Client Manifest is missing. Click Repair to download it.";
            }

            return "Client Manifest is missing. Use a full SyvaNia install, or set the update channel and Repair.";
        }

        return SimplifyPlayerMessage(trust);
    }

    private static string SimplifyPlayerMessage(string message)
    {
        // Blank text becomes a generic message. Longer text is cut so the result stays at most 158
        // characters: for example, a 200-character message becomes its first 157 characters plus
        // an ellipsis.
        if (string.IsNullOrWhiteSpace(message))
        {
            return "Client check failed.";
        }

        if (message.Length <= 158)
        {
            return message;
        }

        return message[..157] + "…";
    }

    private void UpdateCommandStates()
    {
        // The presence of any of the three operations counts as busy.
        var busy = IsBusy || IsVerifying || IsRepairing;
        var installRoot = _orchestrator.ResolveInstallRoot(_settings);
        var running = _processProbe.IsClientRunningForInstall(installRoot) || _processLauncher.IsGameRunning;
        CanVerify = !busy;
        CanCancelRepair = IsRepairing;
        ShowCancelRepair = IsRepairing;
        // Running clients do not block Play, because Play then starts another window. A startable
        // last result is still required.
        CanPlay = !busy && _lastVerify?.CanStart == true;
        var channelConfigured = !string.IsNullOrWhiteSpace(_settings.UpdateBaseUrl);
        // Repair needs all of these: idle, no client running, a last result that cannot start, a
        // configured channel, and either a valid manifest or a failed trust or manifest load. For
        // example, a manifest that loaded but is invalid while trust is ok fails the bracket, so
        // Repair stays hidden.
        CanRepair = !busy &&
                    !running &&
                    _lastVerify is not null &&
                    !_lastVerify.CanStart &&
                    (_lastVerify.ManifestValid || !_lastVerify.TrustOk || !_lastVerify.ManifestLoaded) &&
                    channelConfigured;
        ShowRepair = CanRepair;
        // Can overwrite ClientStatusText with "In game" or "Ready" after the callers have set it.
        RefreshRunningGameUi();
    }

    private void RefreshRunningGameUi(bool? clientsRunning = null)
    {
        // ?? binds looser than ||, so a passed value replaces both the probe and the launcher
        // check, and the probe is not called.
        var running = clientsRunning ??
                      _processProbe.IsClientRunningForInstall(_orchestrator.ResolveInstallRoot(_settings)) ||
                      _processLauncher.IsGameRunning;
        var count = _processLauncher.RunningCount;
        IsGameRunning = running;
        if (running)
        {
            PlayButtonText = "START ANOTHER";
            // The probe can report a client that RunningCount does not include, which gives plain
            // "In game" when the count is zero.
            ClientStatusText = count > 0 ? $"In game ({count})" : "In game";
            return;
        }

        PlayButtonText = "START GAME";
        // When nothing is running and the last result cannot start, the existing status text stays
        // as it is.
        if (_lastVerify?.CanStart == true)
        {
            ClientStatusText = "Ready";
        }
    }

    private Progress<ClientRepairProgress> CreateRepairProgress()
    {
        // Play and repair both use this reporter. Every report sets the phase; the bar follows
        // files, so 3 of 12 gives 25 and "3/12 files". The status message prefers a byte-level
        // download line, then the report's message, then the bare path.
        return new Progress<ClientRepairProgress>(p =>
        {
            RepairPhaseText = p.Phase.ToString();
            ClientStatusText = PhaseToStatus(p.Phase);

            if (p.FilesTotal > 0)
            {
                VerifyProgress = 100.0 * p.FilesCompleted / p.FilesTotal;
                VerifyProgressText = $"{p.FilesCompleted}/{p.FilesTotal} files";
            }

            if (p.BytesTotal > 0 && !string.IsNullOrWhiteSpace(p.CurrentPath))
            {
                // A null or non-positive rate leaves the speed out. Otherwise the line looks like
                // "path (512/2048 · 1.5 KB/s)".
                var speed = p.BytesPerSecond is > 0
                    ? $" · {FormatRate(p.BytesPerSecond.Value)}"
                    : string.Empty;
                StatusMessage = $"{p.CurrentPath} ({p.BytesReceived}/{p.BytesTotal}{speed})";
                return;
            }

            if (!string.IsNullOrWhiteSpace(p.Message))
            {
                StatusMessage = p.Message;
                return;
            }

            if (!string.IsNullOrWhiteSpace(p.CurrentPath))
            {
                StatusMessage = p.CurrentPath;
            }
        });
    }

    private void RelaunchUpdatedLauncher(string? newExePath)
    {
        var exePath = newExePath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            // With no path given, falls back to the launcher executable in the install root.
            exePath = Path.Combine(_orchestrator.ResolveInstallRoot(_settings), "MellaDex.exe");
        }

        // On failure the current launcher keeps running and asks the player to restart it by hand.
        if (!_launcherSelfUpdate.TryRelaunch(exePath, out var error))
        {
            _logger.LogError("Failed to relaunch updated launcher: {Error}", error);
            StatusMessage = "Launcher was updated but could not restart automatically. Close and open MellaDex again.";
            ClientStatusText = "Restart needed";
            return;
        }

        _logger.LogInformation("Relaunching updated launcher from {Path}", exePath);
        // Handlers are removed before shutdown, so process events no longer reach this view model.
        _processLauncher.GameExited -= OnGameExited;
        _processLauncher.RunningCountChanged -= OnRunningCountChanged;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Phases outside the list show their enum name.
    /// </summary>
    private static string PhaseToStatus(ClientRepairPhase phase) => phase switch
    {
        ClientRepairPhase.Checking => "Checking",
        ClientRepairPhase.UpToDate => "Ready",
        ClientRepairPhase.RepairRequired => "Repair required",
        ClientRepairPhase.Downloading => "Downloading",
        ClientRepairPhase.Verifying => "Verifying",
        ClientRepairPhase.Applying => "Applying",
        ClientRepairPhase.UpdatingLauncher => "Updating launcher",
        ClientRepairPhase.RestartRequired => "Restarting",
        ClientRepairPhase.Complete => "Completed",
        ClientRepairPhase.Cancelled => "Cancelled",
        ClientRepairPhase.Failed => "Failed",
        _ => phase.ToString()
    };

    private static string FormatRate(double bytesPerSecond)
    {
        // Uses binary steps. For example, 512 gives "512 B/s", 1536 gives "1.5 KB/s" and 3145728
        // gives "3.00 MB/s".
        if (bytesPerSecond < 1024)
        {
            return $"{bytesPerSecond:0} B/s";
        }

        if (bytesPerSecond < 1024 * 1024)
        {
            return $"{bytesPerSecond / 1024:0.0} KB/s";
        }

        return $"{bytesPerSecond / (1024 * 1024):0.00} MB/s";
    }

    private void OnRunningCountChanged(object? sender, EventArgs e)
    {
        // BeginInvoke queues the refresh on the UI thread without blocking the thread that raised
        // the event.
        _dispatcher.BeginInvoke(() =>
        {
            RefreshRunningGameUi();
            UpdateCommandStates();
        });
    }

    private void OnGameExited(object? sender, EventArgs e)
    {
        _dispatcher.BeginInvoke(() =>
        {
            StatusMessage = "All game windows closed.";
            // Passes false so the running check is skipped and the play button returns to "START
            // GAME".
            RefreshRunningGameUi(clientsRunning: false);
            UpdateCommandStates();
        });
    }
}
