/*
 * Registers the launcher's real classes behind their interfaces, as the app and the tests build
 * them: the trust policy of this build, one HttpClient (redirects not followed, since the channel
 * fetcher refuses them) for the downloader and the channel fetcher, one hash cache for the
 * verifier, the applier and the self-update, the TCP status probe, and logging.
 */
using Launcher.Core.Abstractions;
using Launcher.Core.Services;
using Launcher.Infrastructure.Config;
using Launcher.Infrastructure.Manifest;
using Launcher.Infrastructure.Process;
using Launcher.Infrastructure.Settings;
using Launcher.Infrastructure.Status;
using Launcher.Infrastructure.Trust;
using Launcher.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Infrastructure;

public static class LauncherServiceCollectionExtensions
{
    /// <summary>Adds every service the launcher runs on, each as a single instance.</summary>
    public static IServiceCollection AddLauncherServices(this IServiceCollection services)
    {
        services.AddLogging();
        services.AddSingleton<ITrustStore>(_ => EmbeddedTrustStore.CreateForCurrentBuild());
        services.AddSingleton(_ => new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }));

        services.AddSingleton<ILauncherSettingsStore, JsonLauncherSettingsStore>();
        services.AddSingleton<IMuClientConfigService, MuClientConfigService>();
        services.AddSingleton<IServerStatusProvider, TcpConnectServerStatusProvider>();

        services.AddSingleton<IManifestSignatureVerifier, Ed25519ManifestSignatureVerifier>();
        services.AddSingleton<IManifestAuthenticityVerifier, ManifestAuthenticityVerifier>();
        services.AddSingleton<IWatermarkComparer, WatermarkComparer>();
        services.AddSingleton<IManifestTrustStore, ManifestTrustStore>();
        services.AddSingleton<IManifestValidator, ManifestValidator>();
        services.AddSingleton<ITrustedManifestSnapshotProvider, TrustedManifestSnapshotProvider>();
        services.AddSingleton<IFileHasher, Sha256FileHasher>();
        services.AddSingleton<IFileHashCache, FileHashCache>();
        services.AddSingleton<ILocalManifestVerifier, LocalManifestVerifier>();

        services.AddSingleton<IUpdateChannelManifestFetcher, UpdateChannelManifestFetcher>();
        services.AddSingleton<ICdnObjectUrlResolver, CdnObjectUrlResolver>();
        services.AddSingleton<IManifestObjectDownloader, ManifestObjectDownloader>();
        services.AddSingleton<ISafeFileApplier, SafeFileApplier>();
        services.AddSingleton<ILauncherSelfUpdateService, LauncherSelfUpdateService>();
        services.AddSingleton<IClientRepairService, ClientRepairService>();

        services.AddSingleton<IGameProcessLauncher, GameProcessLauncher>();
        services.AddSingleton<IGameClientProcessProbe, GameClientProcessProbe>();
        services.AddSingleton<IClientIntegrityChecker, ClientIntegrityChecker>();
        services.AddSingleton<IInstallLayoutResolver, InstallLayoutResolver>();
        services.AddSingleton<ILaunchOrchestrator, LaunchOrchestrator>();
        return services;
    }
}
