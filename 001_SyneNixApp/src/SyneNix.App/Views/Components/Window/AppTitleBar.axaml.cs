/*
 * Drives the window that hosts this control from a title bar. When the control joins the visual
 * tree, it finds its top-level window, keeps a reference to it, and subscribes to the window's
 * property changes so the maximize/restore icons follow the window state. On detach, it
 * unsubscribes and drops the reference. Each button handler does nothing while no host window is
 * held.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SyneNix.App.Views.Components.Window;

/// <summary>
/// Custom window title bar (height 44) with the app icon, a bindable <see cref="Title"/>,
/// a drag strip, and minimize / maximize / close buttons for the host window.
/// </summary>
public partial class AppTitleBar : UserControl
{
    /// <summary>
    /// Set only while the control is attached and its top level is a Window; otherwise null.
    /// </summary>
    private Avalonia.Controls.Window? _hostWindow;

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<AppTitleBar, string>(nameof(Title), defaultValue: "FT Launcher");

    public AppTitleBar()
    {
        InitializeComponent();
        // The host lookup waits for attachment because the control has no top level before it
        // joins the visual tree.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
        _hostWindow = TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
        if (_hostWindow is null)
        {
            return;
        }
        _hostWindow.PropertyChanged += OnWindowPropertyChanged;
        // Syncs the icons at once, since the window may already be maximized when the control
        // attaches.
        UpdateMaximizeIcon();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
        if (_hostWindow is not null)
        {
            // Unsubscribing stops the window from keeping a reference to, and calling into, a
            // detached title bar.
            _hostWindow.PropertyChanged -= OnWindowPropertyChanged;
        }
        _hostWindow = null;
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs eventArgs)
    {
        // Only window-state changes affect the icons, so every other property change is ignored.
        if (eventArgs.Property == Avalonia.Controls.Window.WindowStateProperty)
        {
            UpdateMaximizeIcon();
        }
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (_hostWindow is null || !_hostWindow.CanMinimize)
        {
            return;
        }
        _hostWindow.WindowState = Avalonia.Controls.WindowState.Minimized;
    }

    private void OnMaximizeClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (_hostWindow is null || !_hostWindow.CanMaximize)
        {
            return;
        }
        // Maximized becomes Normal; any other state, FullScreen included, becomes Maximized.
        _hostWindow.WindowState = _hostWindow.WindowState == Avalonia.Controls.WindowState.Maximized
            ? Avalonia.Controls.WindowState.Normal
            : Avalonia.Controls.WindowState.Maximized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs eventArgs)
    {
        _hostWindow?.Close();
    }

    private void UpdateMaximizeIcon()
    {
        if (_hostWindow is null)
        {
            return;
        }
        // FullScreen counts as maximized here, so the restore icon also shows in full-screen mode.
        var isMaximized = _hostWindow.WindowState == Avalonia.Controls.WindowState.Maximized
                          || _hostWindow.WindowState == Avalonia.Controls.WindowState.FullScreen;
        MaximizeIcon.IsVisible = !isMaximized;
        RestoreIcon.IsVisible = isMaximized;
    }
}
