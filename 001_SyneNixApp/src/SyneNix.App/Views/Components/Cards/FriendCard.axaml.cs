/*
 * User control code-behind whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Views.Components.Cards
{
    public partial class FriendCard : UserControl
    {
        public FriendCard()
        {
            InitializeComponent();
        }
    }
}
