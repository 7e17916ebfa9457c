/*
 * Builds, in code, the controls used to show filter options: a vertical panel with 2-pixel spacing
 * to hold them, and one button per option. Each button's style class, command, label and trailing
 * dot are bound to the option item's IsSelected, SelectCommand and Label properties. Version and
 * sort options go through the same builder, so both look and behave alike.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace SyneNix.App.Views.Components.Servers;

public partial class ServerFilterHeader : UserControl
{
    private partial class OptionTemplates
    {
        public static object BuildVersionOptionButton(IServiceProvider serviceProvider)
        {
            return BuildOption("IsSelected", "SelectCommand", "Label");
        }

        public static object BuildOptionsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Set at template priority, so a value set locally on the panel still overrides this
            // spacing.
            panel.SetValue(StackPanel.SpacingProperty, 2d, BindingPriority.Template);
            return panel;
        }

        public static object BuildSortOptionButton(IServiceProvider serviceProvider)
        {
            return BuildOption("IsSelected", "SelectCommand", "Label");
        }

        private static Button BuildOption(string selectedPath, string commandPath, string textPath)
        {
            var button = new Button();
            button.Classes.Add("ft-server-filter-option");
            // Adds or removes the "selected" style class as IsSelected changes, letting styles
            // restyle the chosen option.
            button.BindClass("selected", new Binding(selectedPath), null);
            button.Bind(Button.CommandProperty, new Binding(commandPath));

            // The label takes the star column and the dot sits in the right-hand Auto column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            button.Content = grid;

            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            // Follows the enclosing button's Foreground, so any foreground change a style makes on
            // the button also recolours the label.
            text.Bind(TextBlock.ForegroundProperty, new Binding(nameof(TemplatedControl.Foreground))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            text.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);

            var dot = new Ellipse
            {
                Width = 7,
                Height = 7
            };
            Grid.SetColumn(dot, 1);
            // Uses a dynamic resource so the fill follows theme changes.
            dot.Bind(Shape.FillProperty, new DynamicResourceExtension("Ft.Brush.Interactive.Primary"));
            // The dot shows only while the option is selected.
            dot.Bind(Visual.IsVisibleProperty, new Binding(selectedPath));
            dot.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(dot);

            return button;
        }
    }
}
