using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SyneNix.App.Views.Pages;

public partial class MainPage : UserControl
{
    public MainPage()
    {
        InitializeComponent();
    }
}
