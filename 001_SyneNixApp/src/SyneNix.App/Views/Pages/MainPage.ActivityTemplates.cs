/*
 * Builds the visual tree for an activity list in code: a vertically spaced panel to hold the
 * items, and one item layout whose parts bind to the item's data context. The bound names are
 * IsUnread, Title, TimeText, Message, ActionText, OpenCommand and HasAction. Each call returns a
 * new control tree, and nothing is shared between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SyneNix.App.Views.Pages;

public partial class MainPage : UserControl
{
    private class ActivityTemplates
    {
        public static Control BuildItemsPanel()
        {
            var panel = new StackPanel();
            // Template priority is lower than a local value, so a value set directly on the panel
            // later replaces this 10-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return panel;
        }

        public static Control BuildActivityItem()
        {
            var indicator = new Border
            {
                Width = 8d,
                Height = 8d,
                CornerRadius = new CornerRadius(4d),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 5d, 0d, 0d)
            };
            // Binding to the resource observable, instead of reading the brush once, keeps the dot
            // in step with later changes to that resource.
            indicator.Bind(Border.BackgroundProperty, indicator.GetResourceObservable("Ft.Brush.Status.Info"));
            indicator.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("ft-body-medium");

            var time = new TextBlock();
            // The time sits in the Auto column, so it keeps its full width; the title fills the
            // remaining star column and is cut off with an ellipsis.
            Grid.SetColumn(time, 1);
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            time.Classes.Add("ft-caption");

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10d
            };
            header.Children.Add(title);
            header.Children.Add(time);

            var message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.Classes.Add("ft-body-small");

            var action = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            action.Classes.Add("ft-button");
            action.Classes.Add("ft-ghost");
            action.Classes.Add("ft-size-sm");
            action.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
            action.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            // The button is hidden when HasAction is false.
            action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));

            var body = new StackPanel
            {
                Spacing = 5d
            };
            Grid.SetColumn(body, 1);
            body.Children.Add(header);
            body.Children.Add(message);
            body.Children.Add(action);

            // The fixed 8-pixel first column matches the indicator's width; the body fills column
            // 1.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("8,*"),
                ColumnSpacing = 10d
            };
            layout.Children.Add(indicator);
            layout.Children.Add(body);

            var item = new Border
            {
                Child = layout
            };
            item.Classes.Add("ft-activity-item");
            return item;
        }
    }
}
