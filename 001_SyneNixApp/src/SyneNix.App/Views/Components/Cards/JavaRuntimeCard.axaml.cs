/*
 * Code-behind for a card control that only loads the layout defined in its markup.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Cards;

public partial class JavaRuntimeCard : UserControl
{
    public JavaRuntimeCard()
    {
        InitializeComponent();
    }
}
