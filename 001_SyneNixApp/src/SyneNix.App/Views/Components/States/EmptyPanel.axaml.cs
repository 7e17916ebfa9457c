/*
 * Provides a reusable empty-state panel whose icon geometry, title, body text and action content
 * are Avalonia styled properties, so markup can set, bind or style them. Each CLR wrapper just
 * forwards to GetValue and SetValue on its registered property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SyneNix.App.Views.Components.States;

public partial class EmptyPanel : UserControl
{
    /// <summary>
    /// Vector path data for the icon; like the other three properties it defaults to null.
    /// </summary>
    public static readonly StyledProperty<Geometry?> IconDataProperty =
        AvaloniaProperty.Register<EmptyPanel, Geometry?>(nameof(IconData));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<EmptyPanel, string?>(nameof(Title));

    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<EmptyPanel, string?>(nameof(Text));

    /// <summary>
    /// Typed as object so any content, such as a row of buttons, can be supplied.
    /// </summary>
    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<EmptyPanel, object?>(nameof(Actions));

    public EmptyPanel()
    {
        InitializeComponent();
    }

    public Geometry? IconData
    {
        get => GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
