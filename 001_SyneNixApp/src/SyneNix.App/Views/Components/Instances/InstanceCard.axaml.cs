/*
 * Code-behind for an Avalonia user control whose layout is declared in its paired XAML file.
 */
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Instances;

public partial class InstanceCard : UserControl
{
	public InstanceCard()
	{
		// Builds the child controls declared in the XAML file.
		InitializeComponent();
	}
}
