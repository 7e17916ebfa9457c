using Avalonia.Controls;

namespace SyneNix.App.Views.Custom.Main;

public partial class BuildDetailsView : UserControl
{
    public BuildDetailsView()
    {
        InitializeComponent();
    }
}
