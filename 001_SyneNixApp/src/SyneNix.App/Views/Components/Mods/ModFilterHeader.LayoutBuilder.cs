/*
 * Builds the mod filter header's control tree in code rather than in markup: a row with version,
 * loader and category filters on the left and a sort dropdown pushed to the right edge.
 * PopulateLayout creates the controls, AddStyles attaches the class-based styles they rely on, and
 * CreateDropdownToggle and CreateDropdownPopup produce the shared dropdown pattern. In that
 * pattern a toggle and a popup bind two-way to the same open flag on the header's DataContext.
 * Every named control goes into one NameScope, which is attached to the header and completed only
 * after all registrations. Colours, radii and fonts come from dynamic resources, and visible
 * strings go through localization keys.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Components.Mods;
using System;

namespace SyneNix.App.Views.Components.Mods;

public partial class ModFilterHeader : UserControl
{
    /// <summary>
    /// Fills an already constructed header. The styles are attached before any child is created, so
    /// each control picks up its class styles as it joins the tree. All bindings resolve against
    /// the DataContext that the header passes down to its children.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, ModFilterHeader header)
    {
        // Collects every named element. It is attached to the header and completed at the end of
        // this method.
        var nameScope = new NameScope();

        header.MinWidth = 0;
        // The height of 35 equals the dropdown toggle height set in AddStyles. It also matches the
        // loader strip: a 29 button plus 2 padding on each side plus a 1 border on each side gives
        // 35.
        header.Height = 35;
        header.HorizontalAlignment = HorizontalAlignment.Stretch;

        AddStyles(header, serviceProvider);

        // Column 0 holds the version filter, 2 the loader, 4 the category and 6 the sort. Columns
        // 1 and 3 are fixed 12-pixel gaps. The star column 5 takes up the leftover width and so
        // pushes the sort block to the right edge.
        var rootLayout = new Grid
        {
            Name = "RootLayout",
            ColumnDefinitions = new ColumnDefinitions("Auto,12,Auto,12,Auto,*,Auto"),
            MinWidth = 0
        };
        nameScope.Register("RootLayout", rootLayout);
        header.Content = rootLayout;

        // Game version filter
        var versionHost = new Grid { Name = "VersionHost", Width = 170 };
        nameScope.Register("VersionHost", versionHost);
        Grid.SetColumn(versionHost, 0);
        rootLayout.Children.Add(versionHost);

        // The second argument is a localization key for the automation name, not display text. The
        // visible text comes from the SelectedVersionText binding.
        var versionToggle = CreateDropdownToggle("VersionToggle", "Версия Minecraft", "IsVersionDropdownOpen", "SelectedVersionText", nameScope, serviceProvider);
        versionHost.Children.Add(versionToggle);
        // The popup is 220 wide and left-aligned under a 170-wide toggle, so it overhangs 50
        // pixels to the right. Each option row is built by a fresh control from the template, and
        // the option view model reaches it as DataContext.
        versionHost.Children.Add(CreateDropdownPopup(
            versionToggle,
            "IsVersionDropdownOpen",
            PlacementMode.BottomEdgeAlignedLeft,
            220,
            "VersionOptions",
            new FuncDataTemplate<ModVersionFilterOptionViewModel>((_, _) => (Control)BuildVersionOptionItem(serviceProvider))));

        // Loader filter: inline buttons, or a dropdown when shown instead
        var loaderColumn = new Grid { MinWidth = 0 };
        // Both the inline loader buttons and the loader dropdown host sit in this one cell, one on
        // top of the other.
        Grid.SetColumn(loaderColumn, 2);
        rootLayout.Children.Add(loaderColumn);

        // The horizontal scrollbar is hidden but not disabled, so a row of loader buttons wider
        // than the column can still scroll without showing a bar. Vertical scrolling is disabled,
        // so the content is measured at the available height.
        var loaderButtonsScroller = new ScrollViewer
        {
            Name = "LoaderButtonsScroller",
            MinWidth = 0,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("LoaderButtonsScroller", loaderButtonsScroller);
        loaderColumn.Children.Add(loaderButtonsScroller);

        // A 2-pixel inner padding and a 1-pixel border wrap the 29-pixel loader buttons, forming a
        // segmented strip that matches the 35-pixel header height.
        var loaderButtonsBorder = new Border { Padding = new Thickness(2) };
        loaderButtonsBorder.Bind(Border.BackgroundProperty, DynamicResource("Ft.Brush.Background.Tertiary", serviceProvider));
        loaderButtonsBorder.Bind(Border.BorderBrushProperty, DynamicResource("Ft.Brush.Stroke.Subtle", serviceProvider));
        loaderButtonsBorder.BorderThickness = new Thickness(1);
        loaderButtonsBorder.Bind(Border.CornerRadiusProperty, DynamicResource("Ft.Radius.Medium", serviceProvider));
        loaderButtonsScroller.Content = loaderButtonsBorder;

        var loaderButtonsHost = new ItemsControl { Name = "LoaderButtonsHost" };
        nameScope.Register("LoaderButtonsHost", loaderButtonsHost);
        // Binds to the same LoaderOptions collection as the loader dropdown popup below, so both
        // views show the same items.
        loaderButtonsHost.Bind(ItemsControl.ItemsSourceProperty, new Binding("LoaderOptions"));
        // The panel and the item controls are built by the helper methods. A new instance is built
        // each time the template is applied.
        loaderButtonsHost.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildLoaderButtonsPanel(serviceProvider));
        loaderButtonsHost.ItemTemplate = new FuncDataTemplate<ModLoaderFilterOptionViewModel>((_, _) => (Control)BuildLoaderButtonItem(serviceProvider));
        loaderButtonsBorder.Child = loaderButtonsHost;

        // Starts hidden, so only the inline buttons show at first. The element is registered by
        // name so it can be looked up in the header's scope.
        var loaderDropdownHost = new Grid
        {
            Name = "LoaderDropdownHost",
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false
        };
        nameScope.Register("LoaderDropdownHost", loaderDropdownHost);
        loaderColumn.Children.Add(loaderDropdownHost);

        var loaderToggle = CreateDropdownToggle("LoaderToggle", "Загрузчик", "IsLoaderDropdownOpen", "SelectedLoaderText", nameScope, serviceProvider);
        loaderDropdownHost.Children.Add(loaderToggle);
        loaderDropdownHost.Children.Add(CreateDropdownPopup(
            loaderToggle,
            "IsLoaderDropdownOpen",
            PlacementMode.BottomEdgeAlignedLeft,
            220,
            "LoaderOptions",
            new FuncDataTemplate<ModLoaderFilterOptionViewModel>((_, _) => (Control)BuildLoaderOptionItem(serviceProvider))));

        // Category filter
        var categoryHost = new Grid { Name = "CategoryHost", Width = 160 };
        nameScope.Register("CategoryHost", categoryHost);
        Grid.SetColumn(categoryHost, 4);
        rootLayout.Children.Add(categoryHost);

        var categoryToggle = CreateDropdownToggle("CategoryToggle", "Категория", "IsCategoryDropdownOpen", "SelectedCategoryText", nameScope, serviceProvider);
        categoryHost.Children.Add(categoryToggle);
        categoryHost.Children.Add(CreateDropdownPopup(
            categoryToggle,
            "IsCategoryDropdownOpen",
            PlacementMode.BottomEdgeAlignedLeft,
            240,
            "CategoryOptions",
            new FuncDataTemplate<ModCategoryFilterOptionViewModel>((_, _) => (Control)BuildCategoryOptionItem(serviceProvider))));

        // Sort order
        var sortHost = new StackPanel
        {
            Name = "SortHost",
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        nameScope.Register("SortHost", sortHost);
        Grid.SetColumn(sortHost, 6);
        rootLayout.Children.Add(sortHost);

        var sortLabel = new TextBlock { Name = "SortLabel" };
        nameScope.Register("SortLabel", sortLabel);
        sortLabel.Classes.Add("ft-body-medium");
        ApplyLocalized(sortLabel, TextBlock.TextProperty, "Сортировка:", serviceProvider);
        sortLabel.FontWeight = FontWeight.SemiBold;
        sortLabel.Bind(TextBlock.ForegroundProperty, DynamicResource("Ft.Brush.Text.Muted", serviceProvider));
        sortLabel.VerticalAlignment = VerticalAlignment.Center;
        sortHost.Children.Add(sortLabel);

        // This sort dropdown host is the only dropdown host here that is not named or registered.
        // Its width of 180 is narrower than its popup.
        var sortDropdownHost = new Grid { Width = 180 };
        sortHost.Children.Add(sortDropdownHost);

        var sortToggle = CreateDropdownToggle("SortToggle", "Сортировка", "IsSortDropdownOpen", "SelectedSortText", nameScope, serviceProvider);
        sortDropdownHost.Children.Add(sortToggle);
        // Right-edge placement lines up the 230-wide popup with the right edge of the 180-wide
        // toggle, so it extends 50 pixels to the left and stays inside the header's right side.
        sortDropdownHost.Children.Add(CreateDropdownPopup(
            sortToggle,
            "IsSortDropdownOpen",
            PlacementMode.BottomEdgeAlignedRight,
            230,
            "SortOptions",
            new FuncDataTemplate<ModSortOptionViewModel>((_, _) => (Control)BuildSortOptionItem(serviceProvider))));

        // The scope must be complete before use. Any Register call after Complete throws, so every
        // named element must be added above this point.
        NameScope.SetNameScope(header, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds the styles that define the look and state changes of the dropdown toggles, loader
    /// buttons, popups and option rows. Within each group, styles that share a class and are added
    /// later take precedence. So when a dropdown is both hovered and checked, the checked border
    /// brush wins.
    /// </summary>
    private static void AddStyles(ModFilterHeader header, IServiceProvider serviceProvider)
    {
        // Shortens the many setters below. Each call returns a binding that updates when the
        // resource under that key changes.
        BindingBase Resource(string key) => DynamicResource(key, serviceProvider);

        // A ToggleButton gets this look only after it is given the ft-mod-filter-dropdown class,
        // as CreateDropdownToggle does. The template replaces the default control template with
        // one built by BuildDropdownTemplate.
        header.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("ft-mod-filter-dropdown"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 35d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Tertiary")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Secondary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Subtle")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Medium")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => (Control)BuildDropdownTemplate(serviceProvider)))
            }
        });

        // Hover only changes colours, and the base template stays in place.
        header.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("ft-mod-filter-dropdown").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Surface")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Default"))
            }
        });

        // Added after the hover style, so its brand border shows whenever the dropdown is open,
        // even while the pointer is over it.
        header.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("ft-mod-filter-dropdown").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Surface")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Brand"))
            }
        });

        // The 29-pixel height leaves room for the 2-pixel padding and 1-pixel border of the
        // surrounding strip inside the 35-pixel row.
        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-loader"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 29d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 0, 13, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Muted")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Small")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => (Control)BuildLoaderButtonTemplate(serviceProvider)))
            }
        });

        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-loader").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Interactive.Ghost.Hover")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary"))
            }
        });

        // Pressing only dims the button to 0.78 opacity. Its background and foreground come from
        // whatever other style currently applies.
        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-loader").Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.78)
            }
        });

        // "selected" is a plain class, not a pseudoclass, so it applies only while the class is
        // present on the button. It is added after hover and press, so its colours override the
        // hover colours.
        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-loader").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Interactive.Primary")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White)
            }
        });

        // The 8-pixel top margin leaves a gap between the toggle and the popup card below it.
        header.Styles.Add(new Style(x => x.OfType<Border>().Class("ft-mod-filter-popup"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(6)),
                new Setter(Border.BackgroundProperty, Resource("Ft.Brush.Background.Card")),
                new Setter(Border.BorderBrushProperty, Resource("Ft.Brush.Stroke.Default")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("Ft.Radius.Medium")),
                new Setter(Border.BoxShadowProperty, Resource("Ft.Shadow.Card"))
            }
        });

        // Option rows use no custom template, so they keep the default Button template with these
        // property values.
        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-option"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, LayoutGapsWidth),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Secondary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Small")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });

        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-option").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Interactive.Ghost.Hover")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary"))
            }
        });

        // Added after the hover style, so a selected option keeps its selected background while it
        // is hovered.
        header.Styles.Add(new Style(x => x.OfType<Button>().Class("ft-mod-filter-option").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Card.Selected")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary"))
            }
        });
    }

    /// <summary>
    /// Builds a dropdown toggle and registers it under the given name. If the same name is used
    /// twice in one scope, the Register call throws. IsChecked is bound two-way to isOpenPath, so
    /// clicking the toggle writes the open state back to the view model.
    /// </summary>
    private static ToggleButton CreateDropdownToggle(
        string name,
        string automationNameKey,
        string isOpenPath,
        string selectedTextPath,
        INameScope nameScope,
        IServiceProvider serviceProvider)
    {
        var toggle = new ToggleButton { Name = name };
        nameScope.Register(name, toggle);
        ApplyLocalized(toggle, AutomationProperties.NameProperty, automationNameKey, serviceProvider);
        toggle.Classes.Add("ft-mod-filter-dropdown");
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });

        // The text takes the star column, and the chevron takes a fixed 16-pixel column with 10
        // pixels of spacing. Long selections are trimmed with an ellipsis and do not push the
        // chevron out.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16"),
            ColumnSpacing = 10
        };
        toggle.Content = content;

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(selectedTextPath));
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // The text follows the toggle's Foreground, so it changes colour along with the hover and
        // checked styles.
        text.Bind(TextBlock.ForegroundProperty, ToggleForegroundBinding());
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);

        var chevron = new Path { Width = 14, Height = 14 };
        Grid.SetColumn(chevron, 1);
        // The icon geometry is resolved once, when the toggle is built. Unlike the dynamic
        // brushes, it will not update if the resource changes later.
        chevron.SetValue(Path.DataProperty, new StaticResourceExtension("Ft.Icon.Chevron.Down").ProvideValue(serviceProvider));
        // Only the stroke is drawn. The transparent fill keeps the chevron an outline.
        chevron.Fill = Brushes.Transparent;
        chevron.Bind(Shape.StrokeProperty, ToggleForegroundBinding());
        chevron.StrokeThickness = 1.8;
        chevron.StrokeLineCap = PenLineCap.Round;
        chevron.StrokeJoin = PenLineJoin.Round;
        chevron.Stretch = Stretch.Uniform;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(chevron);

        return toggle;
    }

    /// <summary>
    /// Builds the popup that pairs with a toggle. The popup is anchored to that toggle and holds an
    /// item list inside a fixed-width styled card.
    /// </summary>
    private static Popup CreateDropdownPopup(
        ToggleButton placementTarget,
        string isOpenPath,
        PlacementMode placement,
        double width,
        string itemsPath,
        IDataTemplate itemTemplate)
    {
        var popup = new Popup();
        // Bound two-way to the same path as the toggle's IsChecked. When a light dismiss closes
        // the popup, it writes false back, and the toggle unchecks through the view model.
        popup.Bind(Popup.IsOpenProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });
        popup.PlacementTarget = placementTarget;
        popup.Placement = placement;
        popup.IsLightDismissEnabled = true;
        // The click that dismisses the popup is not passed to the control underneath it. So
        // clicking the toggle while the popup is open closes it, and the same click does not
        // reopen it.
        popup.OverlayDismissEventPassThrough = false;

        // The width is fixed here rather than taken from the toggle, which lets the popup be wider
        // than its toggle.
        var border = new Border { Width = width };
        border.Classes.Add("ft-mod-filter-popup");
        popup.Child = border;

        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        items.ItemTemplate = itemTemplate;
        border.Child = items;

        return popup;
    }

    /// <summary>
    /// The source is found by walking the visual tree up to the nearest ToggleButton. A new binding
    /// object is returned on each call, because one binding instance is applied to each target.
    /// </summary>
    private static Binding ToggleForegroundBinding() => new Binding("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ToggleButton),
            Tree = TreeType.Visual
        }
    };

    /// <summary>
    /// Returns a binding rather than a value, so callers must apply it with Bind, not SetValue.
    /// </summary>
    private static BindingBase DynamicResource(string key, IServiceProvider serviceProvider) =>
        new DynamicResourceExtension(key).ProvideValue(serviceProvider);

    /// <summary>
    /// Resolves a localization key through TExtension and applies whatever it returns to the given
    /// property.
    /// </summary>
    private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        var value = new TExtension(key).ProvideValue(serviceProvider);
        // A binding result is bound, so the property follows later changes to the localized text.
        // Any other value is set once.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
