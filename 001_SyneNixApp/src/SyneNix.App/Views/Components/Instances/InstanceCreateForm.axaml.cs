/*
 * Code-behind for an Avalonia control whose layout is defined in paired XAML.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Instances
{
    public partial class InstanceCreateForm : UserControl
    {
        public InstanceCreateForm()
        {
            // Builds the control's children from that markup.
            InitializeComponent();
        }
    }
}
