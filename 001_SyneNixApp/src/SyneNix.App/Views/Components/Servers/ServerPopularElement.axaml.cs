/*
 * Keeps the thumbnail's width proportional to the control's height on every resize.
 */
using System;
using Avalonia.Controls;

namespace SyneNix.App.Views.Components.Servers;

public partial class ServerPopularElement : UserControl
{
	public ServerPopularElement()
	{
		InitializeComponent();
		SizeChanged += (_, e) =>
		{
			// Height 100 gives (100 - 16) * 1.6 = 134.4; results stay within 76 to 176.
			Thumbnail.Width = Math.Clamp((e.NewSize.Height - 16) * 1.6, 76, 176);
		};
	}
}
