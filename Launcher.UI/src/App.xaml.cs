/*
 * Starts the launcher: builds the service provider with every real service and the main view
 * model, opens the main window and runs the view model's first load. On exit it stops tracking
 * game processes and disposes the provider.
 */
using System.Windows;
using Launcher.Core.Abstractions;
using Launcher.Infrastructure;
using Launcher.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Launcher.UI;

/// <summary>The launcher application; owns the service provider for its whole run.</summary>
public sealed partial class App : Application
{
    private ServiceProvider? _services;

    /// <inheritdoc />
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        services.AddLogging(b => b.AddDebug());
        services.AddLauncherServices();
        services.AddSingleton<MainViewModel>();
        _services = services.BuildServiceProvider();

        // Built here, after the Application exists, because MainViewModel reads Application.Current.Dispatcher.
        var viewModel = _services.GetRequiredService<MainViewModel>();
        new MainWindow(_services, viewModel).Show();
        await viewModel.InitializeAsync();
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        _services?.GetService<IGameProcessLauncher>()?.StopTracking();
        _services?.Dispose();
        base.OnExit(e);
    }
}
