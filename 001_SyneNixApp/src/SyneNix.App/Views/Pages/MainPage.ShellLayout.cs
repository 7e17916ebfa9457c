using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Components.Shell;
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Views.Components.Common;
using SyneNix.App.Views.Components.Profile;
using SyneNix.App.Views.Components.Sidebar;
using Path = Avalonia.Controls.Shapes.Path;

namespace SyneNix.App.Views.Pages;

/// <summary>
/// Корневая оболочка лаунчера: слева выдвижная панель <see cref="Sidebar"/>, сверху полоска <c>TopNav</c>
/// с разделами и <see cref="ProfileMenu"/>, ниже заголовок страницы, вкладки раздела и текущая страница.
/// Поверх всего — правая шторка активности с загрузками и событиями лаунчера.
/// </summary>
public partial class MainPage : UserControl
{
    /// <summary>
    /// Builds the shell in code. The named controls are registered in one scope that is attached to
    /// this control. Complete must run after every Register call.
    /// </summary>
    private void BuildLayout()
    {
        var nameScope = new NameScope();

        Resources.Add("TopNavIconConverter", CreateTopNavIconConverter());
        AddShellStyles();

        var shellGrid = new Grid();
        // The drawer host is added after the split, so it is drawn above it (it also has ZIndex
        // 100).
        shellGrid.Children.Add(CreateShellSplit(nameScope));
        shellGrid.Children.Add(CreateActivityDrawerHost());

        Content = new Border
        {
            Classes = { "ft-app-shell" },
            Child = shellGrid,
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddShellStyles()
    {
        // By default the sidebar pane collapses to a 64 px strip and TopNav is hidden. When the
        // window has class ft-nav-top, the rules below hide the sidebar, collapse the pane to 0
        // and show TopNav instead.
        Styles.Add(new Style(x => x.OfType<SplitView>().Name("ShellSplit"))
        {
            Setters = { new Setter(SplitView.CompactPaneLengthProperty, 64d) },
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("ft-nav-top").Descendant().OfType<SplitView>().Name("ShellSplit"))
        {
            Setters =
            {
                new Setter(SplitView.CompactPaneLengthProperty, 0d),
                new Setter(SplitView.IsPaneOpenProperty, false),
            },
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("ft-nav-top").Descendant().OfType<Sidebar>().Name("ShellSidebar"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Name("TopNav"))
        {
            Setters = { new Setter(IsVisibleProperty, false) },
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("ft-nav-top").Descendant().OfType<Border>().Name("TopNav"))
        {
            Setters = { new Setter(IsVisibleProperty, true) },
        });
        // Top navigation buttons are transparent pills by default. "active" marks the current
        // section.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ft-top-nav-item"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Ft.Brush.Text.Secondary")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("Ft.Radius.Full")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // The hover colour is set on the template's PART_ContentPresenter, the part that paints
        // the button's background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ft-top-nav-item").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("Ft.Brush.Interactive.Ghost.Hover")) },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("ft-top-nav-item").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Ft.Brush.Background.Card.Selected")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Ft.Brush.Text.Primary")),
            },
        });
    }

    /// <summary>
    /// The sidebar's DataContext is the "Sidebar" object. It is registered by name so the
    /// ft-nav-top styles can target it.
    /// </summary>
    private SplitView CreateShellSplit(NameScope nameScope)
    {
        var shellSidebar = new Sidebar { Name = "ShellSidebar" };
        nameScope.Register("ShellSidebar", shellSidebar);
        shellSidebar.Bind(DataContextProperty, new Binding("Sidebar"));

        // CompactOverlay shows the compact strip and opens the pane to 240 px over the content
        // rather than pushing it aside. Light dismiss lets a click outside close it.
        var shellSplit = new SplitView
        {
            Name = "ShellSplit",
            DisplayMode = SplitViewDisplayMode.CompactOverlay,
            PanePlacement = SplitViewPanePlacement.Left,
            OpenPaneLength = 240,
            UseLightDismissOverlayMode = true,
            Pane = shellSidebar,
        };
        nameScope.Register("ShellSplit", shellSplit);
        // TwoWay, so a light-dismiss close is written back to Sidebar.IsOpen.
        shellSplit.Bind(SplitView.IsPaneOpenProperty, new Binding("Sidebar.IsOpen") { Mode = BindingMode.TwoWay });
        shellSplit.Content = CreateShellContent(nameScope);
        return shellSplit;
    }

    private Grid CreateShellContent(NameScope nameScope)
    {
        // Rows: 0 top nav (Auto), 1 page header (56 px), 2 section tabs (Auto), 3 current page
        // (fills the rest).
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,56,Auto,*") };
        content.BindClass("ft-backdrop", new Binding("Appearance.HasBackdrop"), null!);
        BindResource(content, Panel.BackgroundProperty, content, "Ft.Brush.Background.App");

        // The backdrop is added first, so it draws beneath the rows that follow.
        content.Children.Add(CreateBackdrop());
        content.Children.Add(CreateTopNav(nameScope));

        var pageHeader = new PageHeader();
        Grid.SetRow(pageHeader, 1);
        pageHeader.Bind(DataContextProperty, new Binding("Header"));
        content.Children.Add(pageHeader);

        var sectionTabsBar = new ItemsControl
        {
            Name = "SectionTabsBar",
            Margin = new Thickness(24, 4, 24, 0),
            ItemsPanel = new FuncTemplate<Panel?>(() => CreateSectionTabsPanel()),
            ItemTemplate = new FuncDataTemplate<SectionTabViewModel>((_, _) => CreateSectionTabItem()),
        };
        nameScope.Register("SectionTabsBar", sectionTabsBar);
        Grid.SetRow(sectionTabsBar, 2);
        sectionTabsBar.Bind(ItemsControl.ItemsSourceProperty, new Binding("SectionTabs"));
        // The tabs row is Auto, so a hidden tab bar takes no height.
        sectionTabsBar.Bind(IsVisibleProperty, new Binding("HasSectionTabs"));
        content.Children.Add(sectionTabsBar);

        var pageContent = new ContentControl();
        Grid.SetRow(pageContent, 3);
        pageContent.Bind(ContentControl.ContentProperty, new Binding("CurrentPage"));
        content.Children.Add(pageContent);

        return content;
    }

    private static Panel CreateBackdrop()
    {
        // Spans all four rows. Hit testing is off, so pointer input reaches the controls above it.
        var backdrop = new Panel { IsHitTestVisible = false };
        Grid.SetRow(backdrop, 0);
        Grid.SetRowSpan(backdrop, 4);
        backdrop.Bind(IsVisibleProperty, new Binding("Appearance.HasBackdrop"));

        var gradient = new Border();
        gradient.Bind(IsVisibleProperty, new Binding("Appearance.IsGradientBackdrop"));
        // The gradient runs diagonally from top-left to bottom-right, with stops at 0, 0.55 and 1.
        var gradientBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        gradientBrush.GradientStops.Add(CreateGradientStop(gradient, 0, "Ft.Color.Interactive.Primary"));
        gradientBrush.GradientStops.Add(CreateGradientStop(gradient, 0.55, "Ft.Color.Background.App"));
        gradientBrush.GradientStops.Add(CreateGradientStop(gradient, 1, "Ft.Color.Stroke.Focus"));
        gradient.Background = gradientBrush;
        backdrop.Children.Add(gradient);

        var pattern = new Border();
        pattern.Bind(IsVisibleProperty, new Binding("Appearance.IsPatternBackdrop"));
        // The transparent 28×28 square fixes the tile size. Without it the drawing would only span
        // the dot. The dot is a circle of radius 3 centred at (14,14).
        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing
        {
            Brush = Brushes.Transparent,
            Geometry = Geometry.Parse("M0,0 H28 V28 H0 Z"),
        });
        var dot = new GeometryDrawing();
        BindResource(dot, GeometryDrawing.BrushProperty, pattern, "Ft.Brush.Interactive.Primary");
        dot.Geometry = Geometry.Parse("M14,11 A3,3 0 1 1 14,17 A3,3 0 1 1 14,11 Z");
        tile.Children.Add(dot);
        pattern.Background = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            DestinationRect = RelativeRect.Parse("0,0,28,28"),
            SourceRect = RelativeRect.Parse("0,0,28,28"),
            Drawing = tile,
        };
        backdrop.Children.Add(pattern);

        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("Appearance.BackgroundImage"));
        image.Stretch = Stretch.UniformToFill;
        image.Bind(IsVisibleProperty, new Binding("Appearance.IsImageBackdrop"));
        backdrop.Children.Add(image);

        // Painted in the app background colour. BackgroundDim sets its opacity: 0 leaves the
        // backdrop as is, 1 covers it fully.
        var overlay = new Border();
        BindResource(overlay, Border.BackgroundProperty, overlay, "Ft.Brush.Background.App");
        overlay.Bind(OpacityProperty, new Binding("Appearance.BackgroundDim"));
        backdrop.Children.Add(overlay);

        return backdrop;
    }

    /// <summary>
    /// A GradientStop cannot look up resources itself, so the host control supplies the resource
    /// lookup.
    /// </summary>
    private static GradientStop CreateGradientStop(IResourceHost host, double offset, string colorKey)
    {
        var stop = new GradientStop { Offset = offset };
        BindResource(stop, GradientStop.ColorProperty, host, colorKey);
        return stop;
    }

    /// <summary>
    /// The section buttons come from Sidebar.Sections, the same list the sidebar uses. The profile
    /// menu is compact and opens downward because it sits at the top edge.
    /// </summary>
    private Border CreateTopNav(NameScope nameScope)
    {
        var topNavSections = new ItemsControl
        {
            Name = "TopNavSections",
            ItemsPanel = new FuncTemplate<Panel?>(() => CreateTopNavSectionsPanel()),
            ItemTemplate = new FuncDataTemplate<SidebarSectionViewModel>((_, _) => CreateTopNavSectionItem()),
        };
        nameScope.Register("TopNavSections", topNavSections);
        topNavSections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sidebar.Sections"));

        var profileMenu = new ProfileMenu
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(profileMenu, 1);
        profileMenu.Bind(DataContextProperty, new Binding("Sidebar.Profile"));
        profileMenu.IsCompact = true;
        profileMenu.OpensDown = true;

        var topNavGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Sections scroll sideways when they do not fit. Vertical scrolling is disabled so the bar
        // keeps its single-row height.
        topNavGrid.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = topNavSections,
        });
        topNavGrid.Children.Add(profileMenu);

        var topNav = new Border
        {
            Name = "TopNav",
            Padding = new Thickness(16, 8),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = topNavGrid,
        };
        nameScope.Register("TopNav", topNav);
        Grid.SetRow(topNav, 0);
        BindResource(topNav, Border.BorderBrushProperty, topNav, "Ft.Brush.Stroke.Divider");
        return topNav;
    }

    /// <summary>
    /// The host stays in the tree at all times. IsOpen drives the "open" class, hit testing and
    /// IsEnabled, so a closed drawer neither blocks clicks nor takes focus.
    /// </summary>
    private Grid CreateActivityDrawerHost()
    {
        var host = new Grid
        {
            ZIndex = 100,
            Classes = { "ft-drawer-host" },
        };
        host.BindClass("open", new Binding("ActivityCenter.IsOpen"), null!);
        host.Bind(IsHitTestVisibleProperty, new Binding("ActivityCenter.IsOpen"));
        host.Bind(IsEnabledProperty, new Binding("ActivityCenter.IsOpen"));

        // A full-size button behind the drawer, so a click outside the drawer runs CloseCommand.
        var scrim = new Button
        {
            Classes = { "ft-drawer-scrim" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        scrim.Bind(Button.CommandProperty, new Binding("ActivityCenter.CloseCommand"));
        host.Children.Add(scrim);

        host.Children.Add(CreateActivityDrawer());
        return host;
    }

    private Border CreateActivityDrawer()
    {
        var title = new TextBlock
        {
            Classes = { "ft-h3" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        // The geometry is read once from application resources. If it is not found, the path draws
        // nothing.
        var closeIcon = new Path
        {
            Width = 18,
            Height = 18,
            Data = Application.Current?.FindResource("Ft.Icon.Window.Close") as Geometry,
            Fill = Brushes.Transparent,
        };
        // The stroke follows the enclosing Button's Foreground, so the icon changes colour with
        // the button's states.
        closeIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        });
        closeIcon.StrokeThickness = 1.8;
        closeIcon.StrokeLineCap = PenLineCap.Round;
        closeIcon.Stretch = Stretch.Uniform;

        var closeButton = new Button { Classes = { "ft-page-header-action" } };
        Grid.SetColumn(closeButton, 1);
        closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        SetLocalized(closeButton, ToolTip.TipProperty, "Закрыть");
        closeButton.Content = closeIcon;

        var header = new Grid
        {
            Margin = new Thickness(20, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };
        header.Children.Add(title);
        header.Children.Add(closeButton);

        // The divider shares row 0 with the header and sits at its bottom edge as a 1 px line.
        var divider = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetRow(divider, 0);
        BindResource(divider, Border.BackgroundProperty, divider, "Ft.Brush.Stroke.Divider");

        // The downloads and notifications views share one cell. Their Show* flags decide which is
        // visible.
        var body = new Grid { Margin = new Thickness(20) };
        Grid.SetRow(body, 1);
        body.Children.Add(CreateDownloadsView());
        body.Children.Add(CreateNotificationsView());

        var layout = new Grid { RowDefinitions = new RowDefinitions("64,*") };
        layout.Children.Add(header);
        layout.Children.Add(divider);
        layout.Children.Add(body);

        var drawer = new Border
        {
            Width = 400,
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Classes = { "ft-right-drawer" },
        };
        // From here down, bindings resolve against ActivityCenter, e.g. Title, CloseCommand and
        // Downloads.
        drawer.Bind(DataContextProperty, new Binding("ActivityCenter"));
        drawer.Child = layout;
        return drawer;
    }

    private Grid CreateDownloadsView()
    {
        var caption = new TextBlock
        {
            Classes = { "ft-caption" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetLocalized(caption, TextBlock.TextProperty, "Очередь и завершённые файлы");

        var refreshButton = CreateGhostButton("Обновить", "RefreshDownloadsCommand");
        Grid.SetColumn(refreshButton, 1);

        var clearFinishedButton = CreateGhostButton("Очистить готовые", "ClearCompletedCommand");
        Grid.SetColumn(clearFinishedButton, 2);
        clearFinishedButton.Bind(IsVisibleProperty, new Binding("HasCompletedDownloads"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };
        header.Children.Add(caption);
        header.Children.Add(refreshButton);
        header.Children.Add(clearFinishedButton);

        var errorText = new TextBlock
        {
            Classes = { "ft-body-small" },
            TextWrapping = TextWrapping.Wrap,
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("DownloadsErrorMessage"));

        var retryButton = new Button
        {
            Classes = { "ft-button", "ft-secondary", "ft-size-sm" },
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        SetLocalized(retryButton, ContentControl.ContentProperty, "Попробовать снова");
        retryButton.Bind(Button.CommandProperty, new Binding("RefreshDownloadsCommand"));

        var errorCard = new Border
        {
            Classes = { "ft-card" },
            Padding = new Thickness(12),
        };
        BindResource(errorCard, Border.BorderBrushProperty, errorCard, "Ft.Brush.Stroke.Danger");
        errorCard.Bind(IsVisibleProperty, new Binding("HasDownloadsError"));
        errorCard.Child = new StackPanel
        {
            Spacing = 10,
            Children = { errorText, retryButton },
        };

        var downloads = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CreateDownloadsPanel()),
            ItemTemplate = new FuncDataTemplate<DownloadActivityItemViewModel>((_, _) => CreateDownloadItem()),
        };
        downloads.Bind(ItemsControl.ItemsSourceProperty, new Binding("Downloads"));

        // The scroll content, loading indicator and empty state overlap in one cell. The
        // view-model flags decide which one is visible.
        var list = new Grid();
        Grid.SetRow(list, 1);
        list.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 10,
                Children = { errorCard, downloads },
            },
        });

        var loading = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
        };
        loading.Bind(IsVisibleProperty, new Binding("IsLoadingDownloads"));
        loading.Children.Add(new ProgressBar
        {
            Width = 150,
            Classes = { "ft-progress-thin" },
            IsIndeterminate = true,
        });
        var loadingText = new TextBlock { Classes = { "ft-caption" } };
        SetLocalized(loadingText, TextBlock.TextProperty, "Обновляем загрузки…");
        loading.Children.Add(loadingText);
        list.Children.Add(loading);

        list.Children.Add(CreateEmptyState(
            "ShowDownloadsEmpty",
            "Загрузок пока нет",
            "Когда вы начнёте устанавливать игру, сборку или мод, прогресс появится здесь."));

        var view = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14,
        };
        // Visible only while ShowDownloads is true.
        view.Bind(IsVisibleProperty, new Binding("ShowDownloads"));
        view.Children.Add(header);
        view.Children.Add(list);
        return view;
    }

    private Grid CreateNotificationsView()
    {
        var caption = new TextBlock
        {
            Classes = { "ft-caption" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        SetLocalized(caption, TextBlock.TextProperty, "События лаунчера");

        var clearButton = CreateGhostButton("Очистить", "ClearNotificationsCommand");
        Grid.SetColumn(clearButton, 1);
        clearButton.Bind(IsVisibleProperty, new Binding("HasNotifications"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        header.Children.Add(caption);
        header.Children.Add(clearButton);

        var notifications = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => CreateNotificationsPanel()),
            ItemTemplate = new FuncDataTemplate<NotificationActivityItemViewModel>((_, _) => CreateNotificationItem()),
        };
        notifications.Bind(ItemsControl.ItemsSourceProperty, new Binding("Notifications"));

        var list = new Grid();
        Grid.SetRow(list, 1);
        list.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = notifications,
        });
        list.Children.Add(CreateEmptyState(
            "ShowNotificationsEmpty",
            "Здесь пока тихо",
            "Сообщения об установках, обновлениях и важных событиях появятся в этой панели."));

        var view = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14,
        };
        view.Bind(IsVisibleProperty, new Binding("ShowNotifications"));
        view.Children.Add(header);
        view.Children.Add(list);
        return view;
    }

    /// <summary>
    /// Both the content key and the command path are resolved when the button is built.
    /// </summary>
    private static Button CreateGhostButton(string contentKey, string commandPath)
    {
        var button = new Button { Classes = { "ft-button", "ft-ghost", "ft-size-sm" } };
        SetLocalized(button, ContentControl.ContentProperty, contentKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// visibilityPath is the name of a bound boolean on the DataContext, not a resource key.
    /// </summary>
    private static StackPanel CreateEmptyState(string visibilityPath, string titleKey, string descriptionKey)
    {
        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 290,
            Spacing = 8,
        };
        emptyState.Bind(IsVisibleProperty, new Binding(visibilityPath));

        var title = new TextBlock
        {
            Classes = { "ft-h3" },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        SetLocalized(title, TextBlock.TextProperty, titleKey);
        emptyState.Children.Add(title);

        var description = new TextBlock
        {
            Classes = { "ft-body-small" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        SetLocalized(description, TextBlock.TextProperty, descriptionKey);
        emptyState.Children.Add(description);

        return emptyState;
    }

    /// <summary>
    /// A resource observable keeps the target updated when the resource changes.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, IResourceHost host, string key) =>
        target.Bind(property, host.GetResourceObservable(key));

    /// <summary>
    /// TExtension can produce a binding, an observable or a plain value. Each is applied its own
    /// way, and only a plain value stays fixed.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else if (value is IObservable<object?> observable)
            target.Bind(property, observable);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider for ProvideValue. It answers only IProvideValueTarget and returns
    /// null for every other service.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
