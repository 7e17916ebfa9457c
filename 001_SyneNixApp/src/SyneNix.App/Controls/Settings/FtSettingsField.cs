/*
 * ContentControl for one launcher setting. Title, Description, EffectText and IsStacked are
 * registered as styled properties, so templates, styles and bindings can use them. The setting's
 * own control goes in Content. The class holds no layout logic itself.
 */
using Avalonia;
using Avalonia.Controls;

namespace SyneNix.App.Controls.Settings;

/// <summary>
/// Поле настройки лаунчера с заголовком, описанием и переносом контрола на вторую строку.
/// </summary>
public class FtSettingsField : ContentControl
{
    /// <summary>
    /// Each property is registered with FtSettingsField as its owner. The CLR wrappers below only
    /// call GetValue and SetValue on these.
    /// </summary>
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<FtSettingsField, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<FtSettingsField, string?>(nameof(Description));

    public static readonly StyledProperty<string?> EffectTextProperty =
        AvaloniaProperty.Register<FtSettingsField, string?>(nameof(EffectText));

    /// <summary>
    /// Plain bool styled property that defaults to false. Styles and templates can switch on it.
    /// </summary>
    public static readonly StyledProperty<bool> IsStackedProperty =
        AvaloniaProperty.Register<FtSettingsField, bool>(nameof(IsStacked));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string? EffectText
    {
        get => GetValue(EffectTextProperty);
        set => SetValue(EffectTextProperty, value);
    }

    public bool IsStacked
    {
        get => GetValue(IsStackedProperty);
        set => SetValue(IsStackedProperty, value);
    }
}
