using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    private static IDataTemplate CreateSettingValueRowTemplate()
    {
        return new FuncDataTemplate<SettingValueRow>((_, _) => CreateSettingValueRow());
    }

    private static Grid CreateSettingValueRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 16,
            Margin = new Thickness(0, 6, 0, 6)
        };

        var tb = new TextBlock();
        tb.Classes.Add("ft-settings-help");
        tb.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(tb);

        var st = new SelectableTextBlock();
        Grid.SetColumn(st, 1);
        st.Bind(TextBlock.FontFamilyProperty, st.GetResourceObservable("Ft.FontFamily.Primary"));
        st.Bind(TextBlock.FontSizeProperty, st.GetResourceObservable("Ft.FontSize.Body.Medium"));
        st.Bind(TextBlock.ForegroundProperty, st.GetResourceObservable("Ft.Brush.Text.Primary"));
        st.TextWrapping = TextWrapping.Wrap;
        st.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(st);

        return grid;
    }

    private static StackPanel CreateColumnPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(Layoutable.WidthProperty, 212d, BindingPriority.Template);
        panel.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 16, 0), BindingPriority.Template);
        return panel;
    }
}
