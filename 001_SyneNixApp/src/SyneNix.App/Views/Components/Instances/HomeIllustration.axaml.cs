/*
 * Avalonia user control whose constructor builds its visual content from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SyneNix.App.Views.Components.Instances
{
    public partial class HomeIllustration : UserControl
    {
        public HomeIllustration()
        {
            this.InitializeComponent();
        }
    }
}
