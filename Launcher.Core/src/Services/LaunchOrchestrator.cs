/*
 * Decides whether and how the game may start, using the injected services. The install root is
 * GamePath when set, otherwise the layout resolver's default. LaunchAsync first rejects the call
 * while a repair is running, then validates the endpoint and runs a DNS probe that only warns.
 * Next it either runs an update through the repair service, when an update URL is set and no
 * client is running from that root, or does a read-only manifest verify. Trust, CanStart and the
 * presence of Main.exe are checked last, and only then is the process launcher started.
 * VerifyManifestAsync can replace a missing-manifest failure with a presence-based bootstrap
 * result for Lab builds, and for PublicRelease builds that have an update URL.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Abstractions;
using Launcher.Core.Validation;
using Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Launcher.Core.Services;

/// <summary>
/// Launch flow: update when a release channel is configured, verify Manifest(+TrustedRoot),
/// then start Main.exe <c>connect /u&lt;host&gt; /p&lt;port&gt;</c>.
/// </summary>
public sealed class LaunchOrchestrator : ILaunchOrchestrator
{
    private readonly IInstallLayoutResolver _layoutResolver;
    private readonly IClientIntegrityChecker _integrityChecker;
    private readonly ILocalManifestVerifier _manifestVerifier;
    private readonly IClientRepairService _repairService;
    private readonly IGameProcessLauncher _processLauncher;
    private readonly IGameClientProcessProbe _processProbe;
    private readonly ITrustStore _trustStore;
    private readonly ILogger<LaunchOrchestrator> _logger;

    public LaunchOrchestrator(
        IInstallLayoutResolver layoutResolver,
        IClientIntegrityChecker integrityChecker,
        ILocalManifestVerifier manifestVerifier,
        IClientRepairService repairService,
        IGameProcessLauncher processLauncher,
        IGameClientProcessProbe processProbe,
        ITrustStore trustStore,
        ILogger<LaunchOrchestrator> logger)
    {
        _layoutResolver = layoutResolver;
        _integrityChecker = integrityChecker;
        _manifestVerifier = manifestVerifier;
        _repairService = repairService;
        _processLauncher = processLauncher;
        _processProbe = processProbe;
        _trustStore = trustStore;
        _logger = logger;
    }

    public string ResolveGameDirectory(LauncherSettings settings)
    {
        // A non-blank GamePath is trimmed and made absolute, so a relative path resolves against
        // the process's current directory. A blank or whitespace-only path falls back to the
        // layout resolver's default directory.
        if (!string.IsNullOrWhiteSpace(settings.GamePath))
        {
            return Path.GetFullPath(settings.GamePath.Trim());
        }

        return _layoutResolver.Resolve().DefaultGameDirectory;
    }

    /// <summary>
    /// The install root is always the same as the game directory, so verification, repair and
    /// launch all work on one folder.
    /// </summary>
    public string ResolveInstallRoot(LauncherSettings settings)
        => ResolveGameDirectory(settings);

    public ClientIntegrityResult CheckClient(LauncherSettings settings)
    {
        // Only the presence checker runs here, with no manifest or trust verification.
        var dir = ResolveGameDirectory(settings);
        _logger.LogInformation("Legacy presence check for {GameDirectory}", dir);
        return _integrityChecker.Check(dir);
    }

    /// <summary>
    /// Verify the local install against the signed Manifest.
    /// Pass <paramref name="forceFullHash"/> to hash every file.
    /// </summary>
    public async Task<ManifestVerificationResult> VerifyManifestAsync(
        LauncherSettings settings,
        IProgress<ManifestVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceFullHash = false)
    {
        var root = ResolveInstallRoot(settings);
        _logger.LogInformation("Trusted Manifest verify for InstallRoot={Root} forceFullHash={Force}", root, forceFullHash);
        var verify = await _manifestVerifier.VerifyAsync(root, progress, cancellationToken, forceFullHash).ConfigureAwait(false);

        // The bootstrap applies only when the verifier's text looks like a missing manifest, trust
        // failed, and either the build is Lab or it is PublicRelease with a non-blank
        // UpdateBaseUrl. For example, a PublicRelease build with an empty UpdateBaseUrl returns
        // the failed verify unchanged.
        if (LooksLikeMissingManifest(verify) && !verify.TrustOk &&
            (_trustStore.Flavor == UpdateTrustFlavor.Lab ||
             (_trustStore.Flavor == UpdateTrustFlavor.PublicRelease &&
              !string.IsNullOrWhiteSpace(settings.UpdateBaseUrl))))
        {
            var integrity = _integrityChecker.Check(root);
            if (integrity.IsReady)
            {
                var isLab = _trustStore.Flavor == UpdateTrustFlavor.Lab;
                _logger.LogWarning(
                    "{Flavor} presence bootstrap: no trusted Manifest at {Root}; START allowed via presence check",
                    isLab ? "Lab" : "PublicRelease",
                    root);
                // The synthetic result reports TrustOk and CanStart even though no manifest was
                // loaded or validated. Its version comes from the settings' display version, and
                // IsLabTrustFallback is set only for Lab.
                return new ManifestVerificationResult
                {
                    ManifestLoaded = false,
                    ManifestValid = false,
                    TrustOk = true,
                    CanStart = true,
                    IsLabTrustFallback = isLab,
                    InstallRoot = root,
                    ManifestVersion = settings.ClientDisplayVersion,
                    Summary = (isLab ? "Lab" : "PublicRelease") +
                              " bootstrap: no Manifest yet — START allowed after presence check. Use Repair to install the signed Manifest / updates.",
                    TrustSummary = (isLab ? "Lab" : "PublicRelease") +
                                   " presence bootstrap (Setup without Manifest).",
                    ValidationErrors = Array.Empty<string>(),
                };
            }

            // When the presence check fails, control falls through and the original failed
            // verification is returned.
            _logger.LogWarning("Manifest missing and presence check failed for {Root}: {Summary}", root, integrity.Summary);
        }

        return verify;
    }

    private static bool LooksLikeMissingManifest(ManifestVerificationResult verify)
    {
        // Missing-manifest detection depends only on the wording of the verifier's summaries,
        // matched case-insensitively, so rewording those messages would stop the bootstrap from
        // triggering.
        var text = verify.TrustSummary + " " + verify.Summary;
        return text.Contains("no root manifest", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("no trusted Manifest", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("no active.gen", StringComparison.OrdinalIgnoreCase);
    }

    public UpdateChannelOptions BuildUpdateChannelOptions(LauncherSettings settings)
    {
        // A null UpdateBaseUrl becomes an empty BaseUrl. Unsigned release updates are always
        // disabled here, while the insecure-HTTP setting comes from the trust store. The
        // parallelism, retry and timeout values are fixed.
        return new UpdateChannelOptions
        {
            BaseUrl = (settings.UpdateBaseUrl ?? string.Empty).Trim(),
            AllowInsecureHttp = _trustStore.AllowInsecureHttp,
            AllowUnsignedReleaseUpdates = false,
            MaxParallelDownloads = 6,
            MaxRetries = 3,
            TimeoutSeconds = 60,
        };
    }

    public Task<ClientRepairResult> RepairClientAsync(
        LauncherSettings settings,
        IProgress<ClientRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = ResolveInstallRoot(settings);
        var options = BuildUpdateChannelOptions(settings);
        _logger.LogInformation("Client repair for InstallRoot={Root} baseUrl={Base}", root, options.BaseUrl);
        // An explicit repair always asks for the deep verification pass, whereas the pre-START
        // update in LaunchAsync uses the default of false.
        return _repairService.RepairAsync(root, options, progress, cancellationToken, deepVerify: true);
    }

    public async Task<LaunchResult> LaunchAsync(
        LauncherSettings settings,
        IProgress<ClientRepairProgress>? updateProgress = null,
        CancellationToken cancellationToken = default)
    {
        if (_repairService.IsRepairRunning)
        {
            return LaunchResult.Fail("Cannot start the game while Repair is running.");
        }

        // The endpoint is checked before any disk or network work. On failure TryValidate always
        // sets a non-empty message, which becomes the failure text.
        if (!ServerEndpointValidator.TryValidate(settings.ServerHost, settings.ServerPort, out var endpointError))
        {
            _logger.LogWarning("Launch blocked: invalid endpoint — {Error}", endpointError);
            return LaunchResult.Fail(endpointError!);
        }

        var host = settings.ServerHost.Trim();
        var dnsCheck = await ServerEndpointValidator.ProbeDnsAsync(host, cancellationToken).ConfigureAwait(false);
        // A failed DNS lookup is only logged, and the launch continues.
        if (!dnsCheck.ok && dnsCheck.message is not null)
        {
            _logger.LogWarning("DNS probe: {Warning}", dnsCheck.message);
        }

        var installRoot = ResolveInstallRoot(settings);
        // The probe result decides between the update path and the read-only path, and it is later
        // reported in the multi-instance log field.
        var clientsRunning = _processProbe.IsClientRunningForInstall(installRoot);

        ManifestVerificationResult verify;
        // Files are updated only when an update URL is set and no client is running from this
        // install root. Otherwise the existing files are verified as they are.
        if (!string.IsNullOrWhiteSpace(settings.UpdateBaseUrl) && !clientsRunning)
        {
            _logger.LogInformation(
                "START: ensuring client is current from UpdateBaseUrl before launch ({Base})",
                settings.UpdateBaseUrl.Trim());

            var options = BuildUpdateChannelOptions(settings);
            var update = await _repairService
                .RepairAsync(installRoot, options, updateProgress, cancellationToken)
                .ConfigureAwait(false);

            // A launcher self-update takes priority: the restart result is returned before the
            // update's success is examined.
            if (update.RequiresLauncherRestart || update.Phase == ClientRepairPhase.RestartRequired)
            {
                _logger.LogInformation("Launcher self-update applied — restart required before START");
                return LaunchResult.RestartLauncher(update.Summary, update.NewLauncherPath);
            }

            // To proceed, the update must end in Complete or UpToDate, report CanStart, and supply
            // a FinalVerification. Otherwise the repair's summary, or a generic message when it is
            // blank, becomes the failure.
            if ((update.Phase != ClientRepairPhase.Complete && update.Phase != ClientRepairPhase.UpToDate) ||
                !update.CanStart || update.FinalVerification is null)
            {
                var summary = string.IsNullOrWhiteSpace(update.Summary)
                    ? "Client update before START failed."
                    : update.Summary;
                _logger.LogWarning("Launch blocked: pre-START update — {Summary}", summary);
                return LaunchResult.Fail(summary);
            }

            // The repair's final verification takes the place of a separate verify pass on this
            // path.
            verify = update.FinalVerification;
        }
        else
        {
            if (clientsRunning && !string.IsNullOrWhiteSpace(settings.UpdateBaseUrl))
            {
                _logger.LogInformation(
                    "START: Main.exe already running for {Root} — skipping file updates; read-only verify then launch",
                    installRoot);
            }

            // The read-only path goes through VerifyManifestAsync, so the missing-manifest
            // bootstrap can allow START here.
            verify = await VerifyManifestAsync(settings, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Only when clients are running does a failed verify get the close-the-windows
            // message. With no clients running, the generic trust and CanStart checks below report
            // the failure.
            if (clientsRunning && !verify.CanStart)
            {
                return LaunchResult.Fail(
                    "Client update is required, but game windows are still open. Close all Main.exe windows, then START or Repair.");
            }
        }

        // Trust is checked before CanStart, so a trust failure reports TrustSummary, falling back
        // to Summary when TrustSummary is null.
        if (!verify.TrustOk)
        {
            _logger.LogWarning("Launch blocked: trust failed — {Summary}", verify.TrustSummary ?? verify.Summary);
            return LaunchResult.Fail(verify.TrustSummary ?? verify.Summary);
        }

        if (!verify.CanStart)
        {
            _logger.LogWarning("Launch blocked: Manifest verify failed — {Summary}", verify.Summary);
            return LaunchResult.Fail(verify.Summary);
        }

        // The executable path is built from the verification's InstallRoot rather than the locally
        // resolved root.
        var exePath = Path.Combine(verify.InstallRoot, "Main.exe");
        if (!File.Exists(exePath))
        {
            return LaunchResult.Fail("Main.exe is missing after verification.");
        }

        // The host was trimmed earlier and the port comes straight from settings, both already
        // accepted by the endpoint validator.
        var request = new LaunchRequest
        {
            GameDirectory = verify.InstallRoot,
            MainExePath = exePath,
            ServerHost = host,
            ServerPort = settings.ServerPort,
        };

        _logger.LogInformation(
            "Starting game: {Exe} connect /u{Host} /p{Port} cwd={Cwd} trustGen={Gen} multi={Multi}",
            exePath,
            host,
            settings.ServerPort,
            verify.InstallRoot,
            verify.TrustGeneration,
            clientsRunning || _processLauncher.IsGameRunning);

        return _processLauncher.Start(request);
    }
}
