/*
 * Forwards resize and data-context events to layout helpers; a resize of the whole view passes its
 * full new size, while a resize of the recent scroll area passes only its width.
 */
#nullable enable
using Avalonia.Controls;
using System;

namespace SyneNix.App.Views.Custom.Main;

public partial class PlayView : UserControl
{
    private void OnPlayViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateLayoutMode(e.NewSize);
    }

    private void OnPlayViewDataContextChanged(object? sender, EventArgs e)
    {
        // Runs on every data-context change, not only the first.
        WatchHomeLayout();
    }

    private void OnRecentScrollSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateRecentCards(e.NewSize.Width);
    }
}
