using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace SyneNix.App.Views.Components.Servers;

public partial class ServerFilterHeader : UserControl
{
    private const double ColumnsGap = 12;

    /// <summary>
    /// Reserve at least this much empty space next to the tag-dropdown trigger.
    /// </summary>
    private const double LayoutSafetyMargin = 8;

    private double _fullTagsWidth;
    private bool _layoutUpdateQueued;

    public ServerFilterHeader()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }
    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs eventArgs) => QueueLayoutModeUpdate();
    private void OnSizeChanged(object? sender, SizeChangedEventArgs eventArgs) => QueueLayoutModeUpdate();

    private void QueueLayoutModeUpdate()
    {
        if (_layoutUpdateQueued)
            return;

        _layoutUpdateQueued = true;
        // The flag merges bursts of size changes into one posted update. Loaded priority lets
        // pending layout finish first, so the sizes read are current.
        Dispatcher.UIThread.Post(UpdateLayoutMode, DispatcherPriority.Loaded);
    }

    private void UpdateLayoutMode()
    {
        // Cleared before measuring, so size changes caused by this update can queue another pass.
        _layoutUpdateQueued = false;

        // Remember the full-width size of the tag chips while the scroller is visible.
        // When we switch to the dropdown (scroller collapses), the inline TagsHost is
        // no longer measured, so we keep the last known full width for the breakpoint.
        if (TagsScroller.IsVisible)
        {
            var tagsWidth = System.Math.Max(TagsHost.DesiredSize.Width, TagsScroller.Extent.Width);
            if (tagsWidth > 0)
                _fullTagsWidth = tagsWidth;
        }

        var filtersWidth = System.Math.Max(FiltersHost.DesiredSize.Width, FiltersHost.Bounds.Width);

        // Skip until everything has been measured, which may not be the case on first attach.
        if (_fullTagsWidth <= 0 || filtersWidth <= 0 || Bounds.Width <= 0)
            return;

        // Give the tag filter enough room to breathe before we collapse it into the popover.
        var minimumInlineWidth = _fullTagsWidth + ColumnsGap + filtersWidth + LayoutSafetyMargin;
        // Example: tags 300 + gap 12 + filters 200 + margin 8 = 520, so any width below 520 uses
        // the dropdown.
        var useDropdown = Bounds.Width < minimumInlineWidth;

        TagsScroller.IsVisible = !useDropdown;
        TagDropdownHost.IsVisible = useDropdown;
    }
}
