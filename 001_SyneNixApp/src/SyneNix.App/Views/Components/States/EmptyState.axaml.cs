/*
 * Avalonia user control with no logic beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.States;

public partial class EmptyState : UserControl
{
    public EmptyState()
    {
        InitializeComponent();
    }
}
