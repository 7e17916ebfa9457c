/*
 * A user control whose only added state is a glyph margin property, which styles, bindings or code
 * can set and which defaults to 12 on every side.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform;
using SyneNix.App.Controls.Layout;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Views.Components.Instances;

public partial class BuildIcon : UserControl
{
    /// <summary>
    /// Thickness(12) is a uniform value: 12 units on each of the four sides.
    /// </summary>
    public static readonly StyledProperty<Avalonia.Thickness> GlyphMarginProperty =
        AvaloniaProperty.Register<BuildIcon, Avalonia.Thickness>(nameof(GlyphMargin), new Avalonia.Thickness(12));

    public BuildIcon()
    {
        // Loads the control's paired XAML content when the control is constructed.
        InitializeComponent();
    }

    public Avalonia.Thickness GlyphMargin
    {
        get => GetValue(GlyphMarginProperty);
        set => SetValue(GlyphMarginProperty, value);
    }
}
