using Avalonia.Controls;

namespace SyneNix.App.Views.Pages;

public partial class MainPage : UserControl
{
    public MainPage()
    {
        InitializeComponent();
    }
}
