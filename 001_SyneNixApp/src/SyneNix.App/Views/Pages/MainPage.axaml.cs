/*
 * Creates, in code, the panels and item controls for the main page's top navigation and activity
 * lists. Every control binds by property name (Title, IsSelected, OpenCommand and so on) to
 * whatever data context it gets. The top navigation is nested: a group is an optional divider plus
 * an inner ItemsControl, and each SidebarItemViewModel in it becomes a button with an icon and a
 * label. Downloads and notifications reuse the ActivityTemplates panels. The constructor runs
 * InitializeComponent before BuildLayout, so the loaded markup exists when the layout is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Views.Components.Sidebar;
using Path = Avalonia.Controls.Shapes.Path;

namespace SyneNix.App.Views.Pages;

public partial class MainPage : UserControl
{
    /// <summary>
    /// Resource key for the divider brush. It is read through a resource observable, so the divider
    /// picks up a new brush if the resource changes.
    /// </summary>
    private const string DividerBrushKey = "Ft.Brush.Stroke.Divider";

    /// <summary>
    /// A single converter instance is shared by every icon binding, and CreateTopNavIconConverter
    /// returns this same object.
    /// </summary>
    private static readonly IValueConverter TopNavIconConverter = new SidebarIconConverter();

    public MainPage()
    {
        InitializeComponent();
        BuildLayout();
    }

    private static IValueConverter CreateTopNavIconConverter() => TopNavIconConverter;

    /// <summary>
    /// Build() creates a new four-pixel horizontal StackPanel on each call, so each caller gets its
    /// own panel.
    /// </summary>
    private static Panel CreateTopNavSectionsPanel() => CreateHorizontalItemsPanel(4).Build();

    private static Control CreateTopNavSectionItem() => CreateTopNavGroup();

    private static Panel CreateSectionTabsPanel() => CreateHorizontalItemsPanel(4).Build();

    private static Control CreateSectionTabItem()
    {
        var button = new Button();
        button.Classes.Add("ft-top-nav-item");
        // Adds the "active" class while IsSelected is true and removes it when it turns false.
        button.BindClass("active", new Binding("IsSelected"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Title"));
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        return button;
    }

    /// <summary>
    /// The cast throws InvalidCastException if BuildItemsPanel returns a control that is not a
    /// Panel.
    /// </summary>
    private static Panel CreateDownloadsPanel() => (Panel)ActivityTemplates.BuildItemsPanel();

    private static Panel CreateNotificationsPanel() => (Panel)ActivityTemplates.BuildItemsPanel();

    private static Control CreateNotificationItem() => ActivityTemplates.BuildActivityItem();

    private static Control CreateDownloadItem()
    {
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("ft-body-medium");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var status = new TextBlock();
        status.Classes.Add("ft-caption");
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var size = new TextBlock();
        // Size sits in the Auto column, so the star column gives status the remaining width.
        Grid.SetColumn(size, 1);
        size.Classes.Add("ft-caption");
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));

        // A 0 to 100 range makes ProgressPercent a plain percentage, so a value of 42 fills 42% of
        // the bar.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100 };
        progress.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
        progress.Bind(Visual.IsVisibleProperty, new Binding("ShowProgress"));

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("ft-body-small");
        error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        // The error text is visible only while IsFailed is true.
        error.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));

        var item = new Border
        {
            Child = new StackPanel
            {
                Spacing = 5d,
                Children = { title, new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { status, size } }, progress, error },
            },
        };
        item.Classes.Add("ft-activity-item");
        return item;
    }

    /// <summary>
    /// Returns a template rather than a panel because a panel can have only one parent. Each
    /// ItemsControl therefore gets a fresh instance.
    /// </summary>
    private static ITemplate<Panel> CreateHorizontalItemsPanel(double spacing) =>
        new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
        });

    private static Control CreateTopNavGroup()
    {
        var group = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        // A thin vertical rule, 1 by 20 pixels with 6 pixels on each side, placed before the
        // group's items.
        var divider = new Border
        {
            Width = 1,
            Height = 20,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The divider is shown only when the group's HasDivider is true.
        divider.Bind(Visual.IsVisibleProperty, new Binding("HasDivider"));
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable(DividerBrushKey));
        group.Children.Add(divider);

        // The inner list binds to the group's Items and renders each one through the top-nav item
        // template.
        var items = new ItemsControl
        {
            ItemsPanel = CreateHorizontalItemsPanel(4),
            ItemTemplate = CreateTopNavItemTemplate(),
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        group.Children.Add(items);

        return group;
    }

    private static IDataTemplate CreateTopNavItemTemplate() =>
        new FuncDataTemplate<SidebarItemViewModel>((_, _) => CreateTopNavItem());

    private static Control CreateTopNavItem()
    {
        var button = new Button();
        button.Classes.Add("ft-top-nav-item");
        button.BindClass("active", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        // An empty Binding passes the item view model itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Title also serves as the accessible name and tooltip, because the visible label may be
        // cut off at 160 pixels.
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        button.Bind(ToolTip.TipProperty, new Binding("Title"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        var icon = new Path
        {
            Width = 18,
            Height = 18,
            Fill = Brushes.Transparent,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The converter turns IconKind into the path geometry.
        icon.Bind(Path.DataProperty, new Binding("IconKind") { Converter = TopNavIconConverter });
        icon.Bind(Shape.StrokeProperty, CreateButtonForegroundBinding());
        content.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Title"));
        label.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Finds the nearest Button ancestor in the visual tree and binds to its Foreground. The icon
    /// stroke and label then follow whatever foreground the button's styles set, including under
    /// the "active" class.
    /// </summary>
    private static Binding CreateButtonForegroundBinding() =>
        new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        };
}
