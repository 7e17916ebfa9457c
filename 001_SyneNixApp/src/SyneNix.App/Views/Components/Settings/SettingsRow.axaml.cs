/*
 * Code-behind for a settings row user control; the constructor loads its markup, and
 * TrailingContent is a styled property holding an optional control, null by default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SyneNix.App.Views.Components.Settings;

public partial class SettingsRow : UserControl
{
    public SettingsRow()
    {
        this.InitializeComponent();
    }

    public static readonly StyledProperty<Control?> TrailingContentProperty =
        AvaloniaProperty.Register<SettingsRow, Control?>(nameof(TrailingContent));

    public Control? TrailingContent
    {
        get => GetValue(TrailingContentProperty);
        set => SetValue(TrailingContentProperty, value);
    }
}
