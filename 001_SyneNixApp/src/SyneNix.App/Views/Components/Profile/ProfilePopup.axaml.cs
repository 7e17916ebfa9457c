/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Profile;

public partial class ProfilePopup : UserControl
{
    public ProfilePopup()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
