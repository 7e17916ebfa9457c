using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SyneNix.App.Views.Custom.Main;

public partial class BuildDetailsView : UserControl
{

    private static Control BuildChangeRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*")
        };

        grid.Children.Add(CreateMarker("Ft.Brush.Text.Success", "IsAdded"));
        grid.Children.Add(CreateMarker("Ft.Brush.Status.Warning", "IsChanged"));
        grid.Children.Add(CreateMarker("Ft.Brush.Status.Error", "IsRemoved"));

        var content = new StackPanel
        {
            Spacing = 2
        };
        Grid.SetColumn(content, 1);

        var title = new TextBlock();
        title.Classes.Add("ft-body-medium");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        description.Classes.Add("ft-body-small");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        content.Children.Add(description);

        var details = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        details.Classes.Add("ft-caption");
        details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("Ft.Brush.Text.Secondary"));
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Bind(IsVisibleProperty, new Binding("HasDetails"));
        content.Children.Add(details);

        grid.Children.Add(content);
        return grid;
    }

    private static TextBlock CreateMarker(string brushKey, string visibilityPath)
    {
        var marker = new TextBlock
        {
            FontWeight = FontWeight.Bold
        };
        marker.Classes.Add("ft-body-medium");
        marker.Bind(TextBlock.TextProperty, new Binding("Marker"));
        marker.Bind(TextBlock.ForegroundProperty, marker.GetResourceObservable(brushKey));
        marker.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return marker;
    }
}
