/*
 * Builds the info-card controls of the build details view in code: a section card with a bound
 * title, a subtitle and a wrapping list of facts, a file card, and item panels. Each builder
 * returns a new control whose bindings resolve against the data context it inherits, so the same
 * builders can serve as item templates. Shared helpers give labels a common emphasized or
 * secondary caption style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class BuildDetailsView : UserControl
{
    /// <summary>
    /// Theme resource key that secondary captions look up through a resource observable rather than
    /// reading once.
    /// </summary>
    private const string SecondaryTextBrushKey = "Ft.Brush.Text.Secondary";

    private static Control BuildFactSectionCard()
    {
        var titleText = new TextBlock();
        titleText.Classes.Add("ft-h4");
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var subtitleText = CreateSecondaryCaption("Subtitle");

        var headerPanel = new StackPanel { Spacing = 2 };
        headerPanel.Children.Add(titleText);
        headerPanel.Children.Add(subtitleText);

        var factsList = new ItemsControl();
        // Each entry in Facts becomes the data context of its own item, so its Label and Value
        // bind against the fact and not against the section.
        factsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Facts"));
        // A FuncTemplate creates a new WrapPanel for each ItemsControl, since one panel instance
        // cannot belong to two controls.
        factsList.ItemsPanel = new FuncTemplate<Panel?>(BuildFactsItemsPanel);
        factsList.ItemTemplate = new FuncDataTemplate<BuildFactViewModel>((_, _) => BuildFactItem());

        var contentPanel = new StackPanel { Spacing = 8 };
        contentPanel.Children.Add(headerPanel);
        contentPanel.Children.Add(factsList);

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(16, 16, 16, 16),
            Child = contentPanel
        };
        card.Classes.Add("ft-card");
        return card;
    }

    private static Panel BuildFactsItemsPanel()
    {
        // The fixed ItemWidth of 280 gives every fact the same cell width, so facts line up in
        // columns as they wrap.
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 280
        };
    }

    private static Control BuildFactItem()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 12, 8),
            Spacing = 1
        };

        var labelText = CreateEmphasizedText();
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(labelText);

        panel.Children.Add(CreateSecondaryCaption("Value"));
        return panel;
    }

    private static Panel BuildFileItemsPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 320
        };
    }

    private static Control BuildFileCard()
    {
        var contentPanel = new StackPanel { Spacing = 1 };

        var nameText = CreateEmphasizedText();
        // The tooltip repeats the name, so a name cut off by the ellipsis can still be read in
        // full.
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        contentPanel.Children.Add(nameText);

        contentPanel.Children.Add(CreateSecondaryCaption("Description"));

        var card = new Border
        {
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(12, 10, 12, 10),
            Child = contentPanel
        };
        card.Classes.Add("ft-card");
        return card;
    }

    private static Panel BuildListItemsPanel()
    {
        return new StackPanel { Spacing = 6 };
    }

    private static TextBlock CreateEmphasizedText()
    {
        var textBlock = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textBlock.Classes.Add("ft-body-small");
        return textBlock;
    }

    private static TextBlock CreateSecondaryCaption(string textPath)
    {
        var textBlock = new TextBlock();
        textBlock.Classes.Add("ft-caption");
        // Binding the foreground to the resource observable lets the caption brush follow a change
        // to the resource.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(SecondaryTextBrushKey));
        textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
        return textBlock;
    }
}
