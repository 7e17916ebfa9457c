/*
 * Builds the server filter header's whole visual tree in code. The left column holds a
 * horizontally scrolling row of tag buttons and a hidden tag dropdown in the same cell; the right
 * column holds the version and sort dropdowns. Each dropdown is a ToggleButton and a Popup, both
 * two-way bound to the same open-flag path on the inherited DataContext, so the two stay in step
 * through the view model. Item lists bind to the Tags, VersionOptions and SortOptions paths.
 * Styles keyed by class names go into the header's own Styles, and chosen controls are registered
 * in a NameScope attached to the header.
 */
namespace SyneNix.App.Views.Components.Servers;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Components.Servers;

public partial class ServerFilterHeader : UserControl
{
    /// <summary>
    /// The selectors in AddStyles match controls only by these class names, so a control gets a
    /// look only if the same class is added to its Classes.
    /// </summary>
    private const string TagClass = "ft-server-filter-tag";
    private const string DropdownClass = "ft-server-filter-dropdown";
    private const string PopupClass = "ft-server-filter-popup";
    private const string OptionClass = "ft-server-filter-option";
    /// <summary>
    /// Looked up once per toggle through FindStaticResource; if the key is missing, the chevron's
    /// Data is null and it draws nothing.
    /// </summary>
    private const string ChevronIconKey = "Ft.Icon.Chevron.Down";

    /// <summary>
    /// Sets the header's Content and name scope in one pass; the services argument is used only to
    /// resolve localized automation names for the three toggles.
    /// </summary>
    private static void PopulateLayout(IServiceProvider services, ServerFilterHeader header)
    {
        // Names given through the Name property alone are not findable here; only the controls
        // registered at the end resolve through this scope.
        var nameScope = new NameScope();

        // A zero MinWidth and Stretch let the header shrink to its parent instead of growing to
        // fit its content, so the star column below absorbs any shortfall.
        header.MinWidth = 0;
        header.HorizontalAlignment = HorizontalAlignment.Stretch;
        AddStyles(header.Styles);

        // Left column: scrollable tag row and the collapsed tag dropdown.
        var tagsHost = new ItemsControl
        {
            Name = "TagsHost",
            ItemsPanel = new FuncTemplate<Panel?>(CreateTagsPanel),
            ItemTemplate = new FuncDataTemplate<ServerFilterTagViewModel>((_, _) => CreateTagItem()),
        };
        // The tag row and the tag dropdown list below both bind to the same Tags path, so both
        // show the same items.
        tagsHost.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));

        // Hidden keeps horizontal scrolling possible without a visible bar, while Disabled
        // vertically measures the row to the viewport height.
        var tagsScroller = new ScrollViewer
        {
            Name = "TagsScroller",
            MinWidth = 0,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = tagsHost,
        };

        var tagToggle = CreateDropdownToggle(services, "TagToggle", "Фильтр по тегам", "IsTagDropdownOpen", "TagDropdownLabel");

        var tagOptions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateTagOptionsPanel),
            ItemTemplate = new FuncDataTemplate<ServerFilterTagViewModel>((_, _) => CreateTagOption()),
        };
        tagOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));

        // Caps the tag list at 420 px tall; longer lists get a vertical scroll bar because of
        // Auto.
        var tagOptionsScroller = new ScrollViewer
        {
            MaxHeight = 420,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = tagOptions,
        };

        // The popup is 220 px wide and opens below the toggle, aligned to its left edge.
        var tagPopup = CreateDropdownPopup(tagToggle, "IsTagDropdownOpen", PlacementMode.BottomEdgeAlignedLeft, 220, tagOptionsScroller);

        // Shares one Grid cell with tagsScroller and starts hidden; it is registered by name below
        // so other code can find it and switch it on.
        var tagDropdownHost = new Grid
        {
            Name = "TagDropdownHost",
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false,
            Children = { tagToggle, tagPopup },
        };

        var tagsColumn = new Grid
        {
            MinWidth = 0,
            Children = { tagsScroller, tagDropdownHost },
        };
        Grid.SetColumn(tagsColumn, 0);

        // Right column: version and sort dropdowns.
        var versionToggle = CreateDropdownToggle(services, "VersionToggle", "Версия Minecraft", "IsVersionDropdownOpen", "SelectedVersionLabel");
        // A local value, so it wins over the Stretch setter in the dropdown style; the toggle
        // fills its fixed 160 px host.
        versionToggle.HorizontalAlignment = HorizontalAlignment.Stretch;

        var versionOptions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateVersionOptionsPanel),
            ItemTemplate = new FuncDataTemplate<ServerVersionFilterOptionViewModel>((_, _) => CreateVersionOption()),
        };
        versionOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("VersionOptions"));

        // The popup is 220 px wide against a 160 px host and is left-aligned, so it extends to the
        // right of the toggle.
        var versionHost = new Grid
        {
            Width = 160,
            Children =
            {
                versionToggle,
                CreateDropdownPopup(versionToggle, "IsVersionDropdownOpen", PlacementMode.BottomEdgeAlignedLeft, 220, versionOptions),
            },
        };

        var sortToggle = CreateDropdownToggle(services, "SortToggle", "Сортировка", "IsSortDropdownOpen", "SelectedSortLabel");
        sortToggle.HorizontalAlignment = HorizontalAlignment.Stretch;

        var sortOptions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateSortOptionsPanel),
            ItemTemplate = new FuncDataTemplate<ServerSortOptionViewModel>((_, _) => CreateSortOption()),
        };
        sortOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("SortOptions"));

        // Right-edge placement makes this 240 px popup grow leftward from the 190 px toggle, away
        // from the header's right edge.
        var sortHost = new Grid
        {
            Width = 190,
            Children =
            {
                sortToggle,
                CreateDropdownPopup(sortToggle, "IsSortDropdownOpen", PlacementMode.BottomEdgeAlignedRight, 240, sortOptions),
            },
        };

        // Spacing is 10 px, so this panel measures 160 + 10 + 190 = 360 px in the Auto column.
        var filtersHost = new StackPanel
        {
            Name = "FiltersHost",
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { versionHost, sortHost },
        };
        Grid.SetColumn(filtersHost, 2);

        // Column 0 takes what is left after the fixed ColumnsGap column and the Auto column; with
        // the 360 px filters panel, an 800 px header leaves 800 − ColumnsGap − 360 for the tags.
        var rootLayout = new Grid
        {
            Name = "RootLayout",
            MinWidth = 0,
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(ColumnsGap, GridUnitType.Pixel),
                new ColumnDefinition(0, GridUnitType.Auto),
            },
            Children = { tagsColumn, filtersHost },
        };

        header.Content = rootLayout;

        // Only these eight controls are findable by name; the version and sort hosts and the
        // option lists are not registered.
        nameScope.Register("RootLayout", rootLayout);
        nameScope.Register("TagsScroller", tagsScroller);
        nameScope.Register("TagsHost", tagsHost);
        nameScope.Register("TagDropdownHost", tagDropdownHost);
        nameScope.Register("TagToggle", tagToggle);
        nameScope.Register("FiltersHost", filtersHost);
        nameScope.Register("VersionToggle", versionToggle);
        nameScope.Register("SortToggle", sortToggle);

        NameScope.SetNameScope(header, nameScope);
        // All Register calls come before this point, because the scope is marked finished here.
        nameScope.Complete();
    }

    /// <summary>
    /// Each class gets a base style and then state styles; state styles come later in the
    /// collection, so where they set the same property as the base style, their values take over
    /// while the state holds.
    /// </summary>
    private static void AddStyles(Styles styles)
    {
        styles.Add(new Style(x => x.OfType<Button>().Class(TagClass))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 35d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Tertiary")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Tertiary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Subtle")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Medium")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => CreateTagButtonChrome())),
            },
        });

        // Pointerover and pressed pseudo-classes are set by Button itself; pressed changes only
        // opacity, so it stacks with hover colors.
        styles.Add(new Style(x => x.OfType<Button>().Class(TagClass).Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Surface")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Default")),
            },
        });

        styles.Add(new Style(x => x.OfType<Button>().Class(TagClass).Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.78),
            },
        });

        // "selected" has no colon, so it is a plain class that must be added to the button's
        // Classes. Because this style comes after the hover style, a selected tag keeps its brand
        // colors while hovered.
        styles.Add(new Style(x => x.OfType<Button>().Class(TagClass).Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Interactive.Primary")),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Brand")),
            },
        });

        // Stretch content alignment lets the label and chevron grid fill the toggle, so long
        // labels trim instead of overflowing.
        styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DropdownClass))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 35d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Tertiary")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Tertiary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Subtle")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Medium")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) => CreateDropdownChrome())),
            },
        });

        styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DropdownClass).Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Surface")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Default")),
            },
        });

        // IsChecked is two-way bound to the open flag, so this look shows exactly while the
        // matching popup is open.
        styles.Add(new Style(x => x.OfType<ToggleButton>().Class(DropdownClass).Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Surface")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Ft.Brush.Stroke.Brand")),
            },
        });

        // The 8 px top margin leaves a gap between the toggle and the popup card below it.
        styles.Add(new Style(x => x.OfType<Border>().Class(PopupClass))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(6)),
                new Setter(Border.BackgroundProperty, Resource("Ft.Brush.Background.Card")),
                new Setter(Border.BorderBrushProperty, Resource("Ft.Brush.Stroke.Default")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("Ft.Radius.Medium")),
                new Setter(Border.BoxShadowProperty, Resource("Ft.Shadow.Card")),
            },
        });

        // Unlike the tag and dropdown styles, no Template setter appears here, so option buttons
        // keep their default template with these values.
        styles.Add(new Style(x => x.OfType<Button>().Class(OptionClass))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.HeightProperty, 36d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Secondary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, Resource("Ft.Radius.Small")),
                new Setter(TemplatedControl.FontFamilyProperty, Resource("Ft.FontFamily.Primary")),
                new Setter(TemplatedControl.FontSizeProperty, Resource("Ft.FontSize.Body.Medium")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        styles.Add(new Style(x => x.OfType<Button>().Class(OptionClass).Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Interactive.Ghost.Hover")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
            },
        });

        // Placed after the hover style, so a selected option keeps its selected background when
        // the pointer is over it.
        styles.Add(new Style(x => x.OfType<Button>().Class(OptionClass).Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("Ft.Brush.Background.Card.Selected")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("Ft.Brush.Text.Primary")),
            },
        });
    }

    /// <summary>
    /// Returns a toggle whose IsChecked is two-way bound to isOpenPath and whose label text binds
    /// to labelPath; automationNameKey is resolved through ApplyLocalized.
    /// </summary>
    private static ToggleButton CreateDropdownToggle(IServiceProvider services, string name, string automationNameKey, string isOpenPath, string labelPath)
    {
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        // Label and chevron both take their color from the enclosing ToggleButton's Foreground, so
        // the hover and checked styles recolor them too.
        label.Bind(TextBlock.ForegroundProperty, CreateToggleForegroundBinding());

        // The shape is drawn by its stroke, which is bound below; Uniform stretch scales the
        // geometry into the 14×14 box.
        var chevron = new Path
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 10, 0, 0),
            Data = FindStaticResource(ChevronIconKey) as Geometry,
            Fill = new ImmutableSolidColorBrush(0x00FFFFFFu),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 1);
        chevron.Bind(Shape.StrokeProperty, CreateToggleForegroundBinding());

        // The chevron gets a fixed 16 px column and 10 px spacing; the label takes the rest and is
        // cut with an ellipsis when too long.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(16, GridUnitType.Pixel),
            },
            ColumnSpacing = 10,
            Children = { label, chevron },
        };

        var toggle = new ToggleButton
        {
            Name = name,
            Content = content,
        };
        // Sets AutomationProperties.Name from the key, bound when a binding comes back and set
        // once otherwise.
        ApplyLocalized(services, toggle, AutomationProperties.NameProperty, automationNameKey);
        toggle.Classes.Add(DropdownClass);
        // TwoWay writes a click back to the view model; the popup binds the same path, so a click
        // opens or closes it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });
        return toggle;
    }

    /// <summary>
    /// Wraps content in a fixed-width Border carrying the popup class and returns a Popup anchored
    /// to placementTarget.
    /// </summary>
    private static Popup CreateDropdownPopup(Control placementTarget, string isOpenPath, PlacementMode placement, double width, Control content)
    {
        var border = new Border
        {
            Width = width,
            Child = content,
        };
        border.Classes.Add(PopupClass);

        // Light dismiss closes the popup on an outside click, and the two-way IsOpen binding then
        // clears the flag, which unchecks the toggle. With pass-through off, that dismissing click
        // does not also reach the control beneath it.
        var popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = placement,
            IsLightDismissEnabled = true,
            OverlayDismissEventPassThrough = false,
            Child = border,
        };
        popup.Bind(Popup.IsOpenProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });
        return popup;
    }

    /// <summary>
    /// Built fresh for each call, so the label and chevron each get their own Binding. The ancestor
    /// is searched in the visual tree.
    /// </summary>
    private static Binding CreateToggleForegroundBinding() => new(nameof(TemplatedControl.Foreground))
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ToggleButton),
            Tree = TreeType.Visual,
        },
    };

    /// <summary>
    /// A dynamic reference, so setters pick up new values when the resource changes, for example on
    /// a theme switch.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Resolves once against application resources at build time; it returns null when there is no
    /// current Application or the key is not found, and later changes to the resource are not seen.
    /// </summary>
    private static object? FindStaticResource(string key)
    {
        object? value = null;
        return Application.Current?.TryFindResource(key, out value) == true ? value : null;
    }

    private static void ApplyLocalized(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The markup extension may return a binding or a plain value; each case is handled below.
        var value = new TExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
        {
            // Binding keeps the property live, so it follows later changes from that binding's
            // source.
            target.Bind(property, binding);
        }
        else
        {
            // A non-binding result is applied once as a local value and never updated.
            target.SetValue(property, value);
        }
    }
}
