using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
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
    private const string DividerBrushKey = "Ft.Brush.Stroke.Divider";

    private static readonly IValueConverter TopNavIconConverter = new SidebarIconConverter();

    public MainPage()
    {
        InitializeComponent();
    }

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

        var divider = new Border
        {
            Width = 1,
            Height = 20,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        divider.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable(DividerBrushKey));
        group.Children.Add(divider);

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
        button.BindClass("active", new Binding("IsActive"), null);
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Label"));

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
        icon.Bind(Path.DataProperty, new Binding("IconKey") { Converter = TopNavIconConverter });
        icon.Bind(Shape.StrokeProperty, CreateButtonForegroundBinding());
        content.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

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
