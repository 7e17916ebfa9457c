/*
 * Builds the visual for one option in code: a button whose data context supplies IsSelected,
 * SelectCommand and Label, showing the label beside a small dot that appears only while the option
 * is selected.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;

namespace SyneNix.App.Views.Components.Mods;

public partial class ModFilterHeader : UserControl
{
    private static Control BuildFilterOption(IServiceProvider serviceProvider)
    {
        var button = new Button();
        button.Classes.Add("ft-mod-filter-option");
        // IsSelected toggles the "selected" style class, letting styles restyle the chosen option
        // without extra code.
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10.0
        };
        button.Content = grid;

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The text colour comes from the nearest Button up the visual tree, so it follows whatever
        // foreground the button's styles apply in each state.
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual
            }
        });
        label.VerticalAlignment = VerticalAlignment.Center;

        var indicator = new Ellipse();
        grid.Children.Add(indicator);
        Grid.SetColumn(indicator, 1);
        indicator.Width = 7.0;
        indicator.Height = 7.0;
        // The fill follows the resource observable, so the dot updates when the brush resource
        // changes.
        indicator.Bind(Shape.FillProperty, indicator.GetResourceObservable("Ft.Brush.Interactive.Primary"));
        // This binds to the same IsSelected as the style class, which keeps the dot and the
        // selected styling in step.
        indicator.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        indicator.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }
}
