/*
 * Builds, in code, the visual pieces of the filter buttons. Two chrome builders wrap a shared
 * ContentPresenter in a Border whose look is template-bound to the templated control. The two
 * button builders bind the "selected" class, the command and the label text to IsSelected,
 * SelectCommand and Label on the item's data context. Each label's foreground is bound to the
 * enclosing Button's Foreground, so class styles that recolour the button also recolour its text.
 * Option buttons also carry a small dot that is visible only while IsSelected is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SyneNix.App.Views.Components.Mods;

/// <summary>
/// Filter header of the Mods browser: a row of option buttons that mark the selected one
/// with a dot, and a row of loader buttons.
/// </summary>
public partial class ModFilterHeader : UserControl
{
    /// <summary>
    /// Class name that BindClass adds to a button while its IsSelected binding is true and removes
    /// while it is false, so styles can target selected buttons.
    /// </summary>
    private const string SelectedClass = "selected";
    private const string OptionClass = "ft-mod-filter-option";
    private const string LoaderClass = "ft-mod-filter-loader";
    /// <summary>
    /// Resource key looked up at runtime rather than a fixed brush, so the dot's fill follows
    /// whatever brush the resource tree supplies.
    /// </summary>
    private const string SelectionMarkerBrushKey = "Ft.Brush.Interactive.Primary";

    /// <summary>
    /// Button chrome with background, border and corner radius taken from the templated control.
    /// </summary>
    private static Control CreateOutlinedChrome()
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        // Both chrome variants use the same presenter builder, so padding and content alignment
        // behave identically in each.
        border.Child = CreateContentPresenter();
        return border;
    }

    /// <summary>
    /// Button chrome with background and corner radius only.
    /// </summary>
    private static Control CreateFlatChrome()
    {
        // Unlike the outlined chrome, border brush and thickness are not bound, so border values
        // set on the button draw nothing here.
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Child = CreateContentPresenter();
        return border;
    }

    private static ContentPresenter CreateContentPresenter()
    {
        var presenter = new ContentPresenter();
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        // The templated control's Padding becomes the presenter's Margin, which insets the content
        // inside the Border.
        presenter.Bind(MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        // Content alignment properties of the button drive the presenter's own alignment within
        // the Border.
        presenter.Bind(HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        return presenter;
    }

    /// <summary>
    /// Button for a filter option: its label and a dot shown while the option is selected.
    /// </summary>
    private static Control CreateOptionButton()
    {
        var button = new Button();
        button.Classes.Add(OptionClass);
        button.BindClass(SelectedClass, new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // The star column gives the label all remaining width, and the auto column is sized to the
        // dot, with a 10-pixel gap between them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Set explicitly so the label's colour follows the button's Foreground from the
        // relative-source binding below.
        label.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());
        grid.Children.Add(label);

        var marker = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(marker, 1);
        // Bound to the resource observable rather than read once, so the fill updates when the
        // resource's value changes or first becomes available.
        marker.Bind(Shape.FillProperty, marker.GetResourceObservable(SelectionMarkerBrushKey));
        // Unselected options hide the dot, and a hidden control does not contribute to the auto
        // column's width.
        marker.Bind(IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(marker);

        button.Content = grid;
        return button;
    }

    /// <summary>
    /// Horizontal panel that lays out the filter buttons.
    /// </summary>
    private static Panel CreateItemsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Button for a loader choice: a single line of text.
    /// </summary>
    private static Control CreateLoaderButton()
    {
        var button = new Button();
        button.Classes.Add(LoaderClass);
        button.BindClass(SelectedClass, new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));

        // NoWrap keeps each loader label on one line, so the row's measured width reflects the
        // full text.
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());

        button.Content = label;
        return button;
    }

    /// <summary>
    /// Binds to Foreground on the nearest Button ancestor of the label, so style setters on that
    /// button, such as those for the selected class, reach the text.
    /// </summary>
    private static Binding CreateButtonForegroundBinding()
    {
        return new Binding(nameof(TemplatedControl.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
            },
        };
    }
}
