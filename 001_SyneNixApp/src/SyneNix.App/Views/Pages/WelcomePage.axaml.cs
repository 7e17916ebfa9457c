/*
 * Code-behind whose constructor only loads the page's markup layout.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Pages;

public partial class WelcomePage : UserControl
{
    public WelcomePage()
    {
        InitializeComponent();
    }
}
