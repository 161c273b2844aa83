/*
 * Code-behind of the settings dialog: sets SettingsViewModel as the data context and closes the
 * dialog with a true result once the view model reports a successful save.
 */
using System.ComponentModel;
using System.Windows;
using Launcher.UI.ViewModels;

namespace Launcher.UI;

/// <summary>Modal dialog for player display and audio settings, bound to <see cref="SettingsViewModel"/>.</summary>
public sealed partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    /// <summary>Creates the dialog for <paramref name="viewModel"/>.</summary>
    public SettingsWindow(SettingsViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.DialogResultOk) && _viewModel.DialogResultOk)
        {
            DialogResult = true;
        }
    }
}
