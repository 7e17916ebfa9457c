namespace SyneNix.App.Views.Components.Servers;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public class ServerFilterHeader : UserControl
{
    public ServerFilterHeader()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
