/*
 * Border that sets its Clip to a rounded rectangle the size of its arranged bounds while
 * ClipToBounds is on. The clip is rebuilt after every arrange and whenever CornerRadius or
 * ClipToBounds changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SyneNix.App.Controls.Layout;

/// <summary>
/// Проект предупреждает, что только CornerRadius не всегда обрезает содержимое как ожидается,
/// и предлагает явно применять geometry-клип к краям карточки.
/// </summary>
public sealed class RoundedClipBorder: Border
{
    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = base.ArrangeOverride(finalSize);
        UpdateClipGeometry(result);
        return result;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CornerRadiusProperty || change.Property == ClipToBoundsProperty)
        {
            // Uses Bounds.Size, the size from the last arrange. Before the first arrange this is
            // zero, which clears the clip.
            UpdateClipGeometry(Bounds.Size);
        }
    }

    private void UpdateClipGeometry(Size size)
    {
        // When clipping is off, or the size is zero or negative, the clip is removed.
        if (!ClipToBounds || size.Width <= 0 || size.Height <= 0)
        {
            Clip = null;
            return;
        }

        var radius = CornerRadius;
        // RectangleGeometry takes a single radius, so the smallest corner is used. Corners of 12,
        // 12, 0 and 0 give square clipping. The radius is then capped at half the shorter side.
        var radiusBase = Math.Min(Math.Min(radius.TopLeft, radius.TopRight), Math.Min(radius.BottomRight, radius.BottomLeft));
        radiusBase = Math.Clamp(radiusBase, 0, Math.Min(size.Width, size.Height) / 2);

        Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, size.Width, size.Height),
            RadiusX = radiusBase,
            RadiusY = radiusBase,
        };
    }
}
