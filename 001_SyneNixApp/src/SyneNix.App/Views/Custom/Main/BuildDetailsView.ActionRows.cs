/*
 * Builds in code, not XAML, the item templates and items panels for lists of action rows and item
 * rows. Each template creates new controls and binds them by property name to the item set as
 * DataContext, so any item type with matching properties works. Item-row button captions go
 * through SetLocalizedContent, which accepts either a binding or a plain value from the
 * localization extension.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main;

public partial class BuildDetailsView : UserControl
{
    /// <summary>
    /// The factory ignores the data and any existing control, so each item gets a new row from
    /// BuildActionRow.
    /// </summary>
    private static readonly FuncDataTemplate<object> ActionRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildActionRow());

    /// <summary>
    /// The items panel is a vertical stack with 8 pixels between rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> RowsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

    private static readonly FuncDataTemplate<object> ItemRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildItemRow());

    /// <summary>
    /// Each card has a fixed width of 320, so cards wrap into as many columns as the width allows:
    /// a width of 700 gives two columns.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CardsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 320
        });

    private static Control BuildActionRow()
    {
        // The star column takes the leftover width, then a 12-pixel gap, then a column sized to
        // the button: at width 400 with a 100-wide button, the title gets 288.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,Auto")
        };

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Classes.Add("ft-body-small");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The tooltip repeats the title so that text cut off by the ellipsis can still be read.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        grid.Children.Add(title);

        var action = new Button();
        Grid.SetColumn(action, 2);
        action.Classes.Add("ft-button");
        action.Classes.Add("ft-secondary");
        action.Classes.Add("ft-size-sm");
        action.Bind(ContentControl.ContentProperty, new Binding("ActionTitle"));
        action.Bind(Button.CommandProperty, new Binding("ActionCommand"));
        grid.Children.Add(action);

        return grid;
    }

    private static Control BuildItemRow()
    {
        // The columns are the text, a 12-pixel gap, download, an 8-pixel gap, then remove.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,Auto,8,Auto")
        };

        var info = new StackPanel { Spacing = 2 };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Classes.Add("ft-body-small");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        info.Children.Add(name);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("ft-caption");
        // The brush comes from a resource observable, so the text colour follows changes to that
        // resource.
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Ft.Brush.Text.Secondary"));
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        info.Children.Add(description);

        grid.Children.Add(info);

        var download = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(download, 2);
        download.Classes.Add("ft-button");
        download.Classes.Add("ft-secondary");
        download.Classes.Add("ft-size-sm");
        SetLocalizedContent(download, "Скачать в сборку");
        download.Bind(Button.CommandProperty, new Binding("DownloadToBuildCommand"));
        grid.Children.Add(download);

        var remove = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(remove, 4);
        remove.Classes.Add("ft-button");
        remove.Classes.Add("ft-secondary");
        remove.Classes.Add("ft-size-sm");
        SetLocalizedContent(remove, "Удалить");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        grid.Children.Add(remove);

        return grid;
    }

    private static void SetLocalizedContent(Button button, string key)
    {
        // The extension is called without a service provider.
        var value = new TExtension(key).ProvideValue(null!);
        // A binding keeps the caption tied to the extension's source; any other value is assigned
        // once as fixed content.
        if (value is BindingBase binding)
        {
            button.Bind(ContentControl.ContentProperty, binding);
        }
        else
        {
            button.Content = value;
        }
    }
}
