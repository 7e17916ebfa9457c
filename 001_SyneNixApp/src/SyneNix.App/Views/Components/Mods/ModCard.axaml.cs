/*
 * Code-behind for an Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Mods;

/// <summary>
/// Карточка мода.
/// </summary>
public partial class ModCard : UserControl
{
    public ModCard()
    {
        InitializeComponent();
    }
}
