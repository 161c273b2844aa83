/*
 * Code-behind of the main window: sets MainViewModel as the data context and opens the settings
 * dialog, whose save reloads the main view model's settings.
 */
using System.Windows;
using Launcher.Core.Abstractions;
using Launcher.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Launcher.UI;

/// <summary>The launcher's main window, bound to <see cref="MainViewModel"/>.</summary>
public sealed partial class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly MainViewModel _viewModel;

    /// <summary>Creates the window; <paramref name="services"/> supplies what the settings dialog needs.</summary>
    public MainWindow(IServiceProvider services, MainViewModel viewModel)
    {
        _services = services;
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var vm = new SettingsViewModel(
            _services.GetRequiredService<ILauncherSettingsStore>(),
            _services.GetRequiredService<IMuClientConfigService>(),
            _services.GetRequiredService<ILogger<SettingsViewModel>>(),
            _viewModel.ReloadSettings);
        new SettingsWindow(vm) { Owner = this }.ShowDialog();
    }
}
