/*
 * Avalonia user control code-behind whose constructor only loads the paired XAML layout.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.States;

public partial class LoadingState : Avalonia.Controls.UserControl
{
    public LoadingState()
    {
        InitializeComponent();
    }
}
