/*
 * Window bound to an AuthPageViewModel that keeps IsServerSettingsVisible matched to its own
 * lifetime. Closing the window sets the flag false, and a false flag from elsewhere closes the
 * window.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SyneNix.App.ViewModels.Pages;

namespace SyneNix.App.Views.Windows;

public partial class ServerSettingsWindow : Window
{
    private readonly AuthPageViewModel? _page;

    /// <summary>
    /// With this constructor _page stays null, so flag changes are ignored.
    /// </summary>
    public ServerSettingsWindow()
    {
        InitializeComponent();
    }

    public ServerSettingsWindow(AuthPageViewModel page) : this()
    {
        _page = page;
        DataContext = page;

        ServerSettingsCloseButton.Click += (_, _) => Close();

        page.PropertyChanged += OnPagePropertyChanged;
        Closed += (_, _) =>
        {
            // Unsubscribing before clearing the flag keeps the false value from re-entering
            // OnPagePropertyChanged and calling Close again.
            page.PropertyChanged -= OnPagePropertyChanged;
            page.IsServerSettingsVisible = false;
        };

        Opened += (_, _) => AuthApiUrlBox.Focus();
    }

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AuthPageViewModel.IsServerSettingsVisible) &&
            _page is not null &&
            !_page.IsServerSettingsVisible)
        {
            Close();
        }
    }
}
