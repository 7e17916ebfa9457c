/*
 * Switches the header between a full row of loader buttons and a compact loader dropdown,
 * depending on the header's width. Attachment and size changes each queue a single update on the
 * UI thread at Loaded priority, and a flag merges repeated requests into one. The update caches
 * the loader row's full width while the row is visible, because that width is needed later to
 * decide when the row fits again. It then shows or hides the sort label and chooses the mode by
 * comparing the header width with the summed widths of the controls.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using System;

namespace SyneNix.App.Views.Components.Mods
{
    public partial class ModFilterHeader : UserControl
    {
        /// <summary>
        /// Fixed allowances added to the measured widths when checking whether everything fits.
        /// </summary>
        private const double LayoutGapsWidth = 36;
        private const double LayoutSafetyMargin = 8;
        private const double SortLabelBreakpoint = 900;

        private double _fullLoadersWidth;
        /// <summary>
        /// True while an update is posted and has not run yet, so bursts of size changes queue only
        /// one update.
        /// </summary>
        private bool _layoutUpdateQueued;

        public ModFilterHeader()
        {
            InitializeComponent();
            SizeChanged += OnSizeChanged;
            AttachedToVisualTree += OnAttachedToVisualTree;
        }

        private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs eventArgs)
        {
            QueueLayoutModeUpdate();
        }

        private void OnSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
        {
            QueueLayoutModeUpdate();
        }

        private void QueueLayoutModeUpdate()
        {
            if (_layoutUpdateQueued)
            {
                return;
            }

            _layoutUpdateQueued = true;
            Dispatcher.UIThread.Post(UpdateLayoutMode, DispatcherPriority.Loaded);
        }

        private void UpdateLayoutMode()
        {
            // Cleared first so that size changes caused by this update can queue a fresh one.
            _layoutUpdateQueued = false;

            if (LoaderButtonsScroller.IsVisible)
            {
                // The host's desired width plus 6 is compared with the scroller's extent, and the
                // larger value is taken as the full row width.
                var measuredLoadersWidth = Math.Max(
                    LoaderButtonsHost.DesiredSize.Width + 6,
                    LoaderButtonsScroller.Extent.Width);
                // A zero measurement keeps the previous cached width instead of overwriting it.
                if (measuredLoadersWidth > 0)
                {
                    _fullLoadersWidth = measuredLoadersWidth;
                }
            }

            // Nothing changes until a loader width has been cached at least once and the control
            // has a width.
            if (_fullLoadersWidth <= 0 || Bounds.Width <= 0)
            {
                return;
            }

            SortLabel.IsVisible = Bounds.Width >= SortLabelBreakpoint;

            double sortWidth = 180;
            if (SortLabel.IsVisible)
            {
                sortWidth += SortLabel.DesiredSize.Width + 10;
            }

            var versionWidth = Math.Max(VersionHost.DesiredSize.Width, VersionHost.Bounds.Width);
            var categoryWidth = Math.Max(CategoryHost.DesiredSize.Width, CategoryHost.Bounds.Width);
            var leftControlsWidth = versionWidth + categoryWidth + sortWidth + LayoutGapsWidth + LayoutSafetyMargin;
            // Example with the header 800 wide: the label is hidden, so sort is 180; with version
            // 120 and category 140, left = 120+140+180+36+8 = 484. With a cached row width of 350
            // the total is 834, and 800 < 834 selects compact mode.
            var useCompactLoaders = Bounds.Width < leftControlsWidth + _fullLoadersWidth;

            LoaderButtonsScroller.IsVisible = !useCompactLoaders;
            LoaderDropdownHost.IsVisible = useCompactLoaders;
        }
    }
}
