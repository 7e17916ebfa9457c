/*
 * Builds the visual template for SettingValueRow items in code. Each row is a two-column grid: a
 * fixed 220-pixel label column on the left, and on the right a star column holding selectable,
 * wrapping text bound to Value. The SettingsView constructor stores the template under
 * "ValueRowTemplate" so that page builders can look it up as a static resource. CreateColumnPanel
 * supplies a fixed-width stack panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    private static IDataTemplate CreateSettingValueRowTemplate()
    {
        // Both lambda arguments are ignored, so every item the template realizes gets a fresh
        // grid. Its bindings resolve against the row item set as DataContext.
        return new FuncDataTemplate<SettingValueRow>((_, _) => CreateSettingValueRow());
    }

    private static Grid CreateSettingValueRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 16,
            Margin = new Thickness(0, 6, 0, 6)
        };

        var labelText = new TextBlock();
        labelText.Classes.Add("ft-settings-help");
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(labelText);

        // Selectable so the user can copy a value. Wrapping keeps long values inside the star
        // column instead of widening the row.
        var valueText = new SelectableTextBlock();
        Grid.SetColumn(valueText, 1);
        // Resource observables resolve once the control is in the tree and follow later resource
        // changes such as a theme switch.
        valueText.Bind(TextBlock.FontFamilyProperty, valueText.GetResourceObservable("Ft.FontFamily.Primary"));
        valueText.Bind(TextBlock.FontSizeProperty, valueText.GetResourceObservable("Ft.FontSize.Body.Medium"));
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("Ft.Brush.Text.Primary"));
        valueText.TextWrapping = TextWrapping.Wrap;
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(valueText);

        return grid;
    }

    private static StackPanel CreateColumnPanel()
    {
        var panel = new StackPanel();
        // Set at template priority, so styles cannot override the 212 width or the right margin,
        // but a local value set later still can.
        panel.SetValue(Layoutable.WidthProperty, 212d, BindingPriority.Template);
        panel.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 16, 0), BindingPriority.Template);
        return panel;
    }
}
