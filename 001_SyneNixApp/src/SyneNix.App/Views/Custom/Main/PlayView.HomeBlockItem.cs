/*
 * Builds in code the card for one item in a list of reorderable blocks. The card has an enable
 * toggle or a fixed caption, a title and description, up and down buttons, a drag handle, and a
 * size selector. Most bindings resolve against the card's own DataContext, the item. The move
 * buttons instead reach the enclosing ItemsControl's DataContext for their commands and pass the
 * item as the parameter. SetLocalized is the only user of the service provider, resolving
 * localized text for the caption and tooltip.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using SyneNix.App.ViewModels.Custom.Main;
using System.Collections.Concurrent;
using System.ComponentModel;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main;

public partial class PlayView : UserControl
{
    /// <summary>
    /// The returned control carries no DataContext of its own, so every path binding in it resolves
    /// against whatever item the hosting ItemsControl assigns. The serviceProvider is only
    /// forwarded to SetLocalized.
    /// </summary>
    internal static Control BuildHomeBlockItem(IServiceProvider serviceProvider)
    {
        var card = new Border
        {
            Padding = new Thickness(12, 10, 12, 10)
        };
        card.Classes.Add("ft-card");

        // Columns alternate content and fixed gaps: 0 holds the toggle or caption, 2 the text and
        // 4 the move buttons, with 1, 3 and 5 as spacers of 10, 8 and 6 pixels, and 6 the drag
        // handle. The star column takes all remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,10,*,8,Auto,6,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        card.Child = grid;

        var enabledCheckBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        enabledCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        // The checkbox and the caption below both sit in column 0, row 0. Their visibility
        // bindings are CanHide and its negation, so exactly one of them shows.
        enabledCheckBox.Bind(Visual.IsVisibleProperty, new Binding("CanHide"));
        enabledCheckBox.Bind(AutomationProperties.NameProperty, new Binding("ToggleAutomationName"));
        grid.Children.Add(enabledCheckBox);

        var alwaysText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        alwaysText.Classes.Add("ft-caption");
        alwaysText.Bind(Visual.IsVisibleProperty, new Binding("!CanHide"));
        // Binding to a resource observable rather than reading the brush once lets the foreground
        // follow later changes to that resource.
        alwaysText.Bind(TextBlock.ForegroundProperty, alwaysText.GetResourceObservable("Ft.Brush.Text.Secondary"));
        SetLocalized(alwaysText, TextBlock.TextProperty, "Всегда", serviceProvider);
        grid.Children.Add(alwaysText);

        var textPanel = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 2);

        var titleText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titleText.Classes.Add("ft-body-medium");
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        textPanel.Children.Add(titleText);

        var descriptionText = new TextBlock();
        descriptionText.Classes.Add("ft-caption");
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("Ft.Brush.Text.Secondary"));
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        textPanel.Children.Add(descriptionText);
        grid.Children.Add(textPanel);

        var movePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(movePanel, 4);
        // Each button's paths are passed as strings, so a renamed property on either view model
        // breaks the binding silently rather than at compile time.
        movePanel.Children.Add(CreateMoveButton("↑", "MoveUpAutomationName", "MoveBlockUpCommand"));
        movePanel.Children.Add(CreateMoveButton("↓", "MoveDownAutomationName", "MoveBlockDownCommand"));
        grid.Children.Add(movePanel);

        // The transparent background makes the whole 22-pixel-wide area hit-testable, not just the
        // glyph. With a null background, pointer input would pass through empty parts of the
        // handle.
        var dragHandle = new Border
        {
            Width = 22,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth)
        };
        Grid.SetColumn(dragHandle, 6);
        dragHandle.Classes.Add("ft-home-drag-handle");
        SetLocalized(dragHandle, ToolTip.TipProperty, "Перетащите, чтобы переставить", serviceProvider);
        dragHandle.Bind(AutomationProperties.NameProperty, new Binding("DragAutomationName"));

        var dragGlyph = new TextBlock
        {
            Text = "⠿",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        dragGlyph.Bind(TextBlock.ForegroundProperty, dragGlyph.GetResourceObservable("Ft.Brush.Text.Secondary"));
        dragHandle.Child = dragGlyph;
        grid.Children.Add(dragHandle);

        var sizeComboBox = new ComboBox
        {
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = PlayViewModel.HomeBlockSizes
        };
        // The selector spans columns 2 to 6 (five columns) on the second row. It therefore sits
        // under the text, buttons and handle but not under the toggle.
        Grid.SetRow(sizeComboBox, 1);
        Grid.SetColumn(sizeComboBox, 2);
        Grid.SetColumnSpan(sizeComboBox, 5);
        sizeComboBox.Classes.Add("ft-select");
        sizeComboBox.Bind(Visual.IsVisibleProperty, new Binding("CanResize"));
        sizeComboBox.Bind(AutomationProperties.NameProperty, new Binding("SizeAutomationName"));
        // SelectedIndex is bound to SizeIndex, so the order of HomeBlockSizes must match the index
        // values the item uses.
        sizeComboBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SizeIndex"));
        grid.Children.Add(sizeComboBox);

        return card;
    }

    private static Button CreateMoveButton(string glyph, string automationNamePath, string commandName)
    {
        var button = new Button
        {
            Content = glyph
        };
        button.Classes.Add("ft-button");
        button.Classes.Add("ft-secondary");
        button.Classes.Add("ft-size-sm");
        button.Bind(AutomationProperties.NameProperty, new Binding(automationNamePath));
        // The command lives on the list's view model, not on the item, so the binding walks up to
        // the nearest ItemsControl and reads the named command from its DataContext.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty-path binding yields the button's own DataContext, the item. The list-level
        // command therefore receives the block it should move.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static void SetLocalized(Control target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The extension may hand back either a binding, which keeps the text live, or a plain
        // value. The check below applies whichever came back to the property.
        var value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
