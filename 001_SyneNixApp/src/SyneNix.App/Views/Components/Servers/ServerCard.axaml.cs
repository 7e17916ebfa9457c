/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Servers;

public partial class ServerCard : UserControl
{
    public ServerCard()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
