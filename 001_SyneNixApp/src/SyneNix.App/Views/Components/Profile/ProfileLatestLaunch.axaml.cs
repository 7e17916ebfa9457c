/*
 * Avalonia user control code-behind whose constructor just builds the control from its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SyneNix.App.Views.Components.Profile;

public partial class ProfileLatestLaunch : UserControl
{
    public ProfileLatestLaunch()
    {
        InitializeComponent();
    }
}
