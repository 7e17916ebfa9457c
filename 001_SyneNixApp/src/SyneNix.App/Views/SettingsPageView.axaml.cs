/*
 * Code-behind for the settings page that only loads its XAML layout.
 */
using Avalonia.Controls;
using SyneNix.App.Services;
using SyneNix.App.ViewModels;

namespace SyneNix.App.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        InitializeComponent();
    }
}
