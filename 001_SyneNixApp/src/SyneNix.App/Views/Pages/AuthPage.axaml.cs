/*
 * Code-behind for a sign-in page that opens a single server settings window bound to the page's
 * view model and reuses it while it is visible. Clicking a URL box gives it keyboard focus.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Views.Windows;

namespace SyneNix.App.Views.Pages;

public partial class AuthPage : UserControl
{
    /// <summary>
    /// Holds the open settings window so a repeat click brings it forward instead of opening a
    /// second one. Closed resets it to null, so the next click builds a fresh window.
    /// </summary>
    private ServerSettingsWindow? _serverSettingsWindow;

    public AuthPage()
    {
        InitializeComponent();
    }

    private void ServerSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AuthPageViewModel pageViewModel)
        {
            return;
        }

        // A hidden or closed window is not reused; it falls through and is replaced.
        if (_serverSettingsWindow?.IsVisible == true)
        {
            _serverSettingsWindow.Activate();
            _serverSettingsWindow.Focus();
            return;
        }

        // The flag is set before the window subscribes. The window clears it on close, and setting
        // it false elsewhere closes the window.
        pageViewModel.IsServerSettingsVisible = true;
        _serverSettingsWindow = new ServerSettingsWindow(pageViewModel);

        _serverSettingsWindow.Closed += (_, _) =>
        {
            _serverSettingsWindow = null;
        };

        // The settings window is owned by the page's window only if that window is visible;
        // otherwise it opens unowned.
        Window? ownerWindow = TopLevel.GetTopLevel(this) as Window;
        if (ownerWindow != null && ownerWindow.IsVisible)
        {
            _serverSettingsWindow.Show(ownerWindow);
        }
        else
        {
            _serverSettingsWindow.Show();
        }
    }

    private void AuthApiUrlBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Moves keyboard focus to the URL box when the pointer is pressed on it.
        AuthApiUrlBox.Focus();
    }

    private void LauncherApiUrlBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LauncherApiUrlBox.Focus();
    }

    private void ContentApiUrlBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        ContentApiUrlBox.Focus();
    }
}
