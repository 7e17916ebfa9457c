/*
 * Remembers each keyed ScrollViewer's vertical offset in one shared dictionary and restores it
 * when a viewer with that key is attached to the visual tree again. Scroll events record the
 * offset, and each viewer's pending target is retried as layout changes until it can be reached in
 * full.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace SyneNix.App.Controls.Layout;

public static class ScrollMemory
{
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, string?>("Key", typeof(ScrollMemory));

    private static readonly Dictionary<string, Vector> Offsets = new(System.StringComparer.Ordinal);
    /// <summary>
    /// This is a weak table, so the per-viewer restore state does not keep a detached viewer alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, RestoreState> States = new();

    static ScrollMemory()
    {
        KeyProperty.Changed.AddClassHandler<ScrollViewer>(OnKeyChanged);
    }

    public static string? GetKey(ScrollViewer viewer) => viewer.GetValue(KeyProperty);

    public static void SetKey(ScrollViewer viewer, string? value) => viewer.SetValue(KeyProperty, value);

    public static void Clear() => Offsets.Clear();

    private static void OnKeyChanged(ScrollViewer viewer, AvaloniaPropertyChangedEventArgs e)
    {
        // Handlers are hooked only when the key goes from null to a value.
        if (e.OldValue is not null || e.NewValue is null)
            return;

        viewer.AttachedToVisualTree += (_, _) => Begin(viewer);
        viewer.ScrollChanged += (_, args) => OnScrollChanged(viewer, args);
    }

    private static void Begin(ScrollViewer viewer)
    {
        var state = States.GetOrCreateValue(viewer);
        // A saved offset of zero needs no restore, so nothing is left pending.
        state.Pending = GetKey(viewer) is { } key && Offsets.TryGetValue(key, out var offset) && offset.Y > 0
            ? offset
            : null;
        TryRestore(viewer, state);
    }

    private static void OnScrollChanged(ScrollViewer viewer, ScrollChangedEventArgs args)
    {
        if (GetKey(viewer) is not { } key || !States.TryGetValue(viewer, out var state) || state.Restoring)
            return;

        if (state.Pending is not null)
        {
            // If the offset did not move, or the extent changed, layout is still settling and the
            // restore is retried. An offset move alone means the user scrolled, which cancels the
            // restore.
            if (args.OffsetDelta == default || args.ExtentDelta != default)
            {
                TryRestore(viewer, state);
                return;
            }

            state.Pending = null;
        }

        // When shrinking content pulls the offset back, this counts as layout rather than a user
        // scroll, so the saved value is kept and retried.
        if (args.ExtentDelta.Y < 0 && args.OffsetDelta.Y < 0 && Offsets.TryGetValue(key, out var cached))
        {
            state.Pending = cached;
            return;
        }

        Offsets[key] = viewer.Offset;
    }

    private static void TryRestore(ScrollViewer viewer, RestoreState state)
    {
        if (state.Pending is not { } offset)
            return;

        var maximum = System.Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
        // If there is no scrollable range yet, the pending target waits for a later event.
        if (maximum <= 0)
            return;

        // Stops OnScrollChanged from recording the event raised by this assignment.
        state.Restoring = true;
        try
        {
            viewer.Offset = new Vector(viewer.Offset.X, System.Math.Min(offset.Y, maximum));
        }
        finally
        {
            state.Restoring = false;
        }

        // A saved Y of 900 with extent 1000 and viewport 400 scrolls to 600 and stays pending.
        // Once the extent reaches 1300, the viewer reaches 900 and the target clears.
        if (maximum >= offset.Y)
            state.Pending = null;
    }

    private sealed class RestoreState
    {
        public Vector? Pending { get; set; }
        public bool Restoring { get; set; }
    }
}
