/*
 * Code-behind for an Avalonia user control; its constructor only loads the paired XAML markup.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.States;

public partial class ErrorState : UserControl
{
    public ErrorState()
    {
        InitializeComponent();
    }
}
