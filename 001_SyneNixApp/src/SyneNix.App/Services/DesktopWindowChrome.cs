/*
 * Switches a window between the native frame and a custom title bar, which takes a 44-pixel first
 * grid row. With the native frame that row is hidden and set to zero height.
 */
using Avalonia;
using Avalonia.Controls;

namespace SyneNix.App.Services;

public static class DesktopWindowChrome
{
    public static void Apply(Window window, Grid layout, Control customTitleBar, bool useSystemDecorations)
    {
        window.WindowDecorations = useSystemDecorations ? WindowDecorations.Full : WindowDecorations.None;
        window.ExtendClientAreaToDecorationsHint = !useSystemDecorations;
        customTitleBar.IsVisible = !useSystemDecorations;
        layout.RowDefinitions[0].Height = new GridLength(useSystemDecorations ? 0 : 44);
    }
}
