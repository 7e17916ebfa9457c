/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace SyneNix.App.Views.Custom.Main {
    public partial class FriendDetailsView : Avalonia.Controls.UserControl {
        public FriendDetailsView() {
            this.InitializeComponent();
        }
    }
}
