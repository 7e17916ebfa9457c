using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Views.Components.Mods
{
    public partial class ModFilterHeader : UserControl
    {
        public ModFilterHeader()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
