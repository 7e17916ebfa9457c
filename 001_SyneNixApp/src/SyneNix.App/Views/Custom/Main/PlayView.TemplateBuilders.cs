/*
 * Builds in code the item panels and item templates for the play view's lists. Three identical
 * vertical StackPanels act as item panels. Two builders create the visuals for a single play entry
 * and a single download. Every control binds by name to its item's properties, so items must
 * expose Title, Subtitle, CanPlay, PlayAutomationName, StatusText, Progress and ProgressText.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main;

/// <summary>
/// Play view.
/// </summary>
public partial class PlayView : UserControl
{
	/// <summary>
	/// Builds the item panels and item templates of the play view.
	/// </summary>
	private static class TemplateBuilders
	{
		/// <summary>
		/// Vertical panel for the play entries.
		/// </summary>
		public static object BuildEntriesPanel(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel();
			// Template priority lets a local value set on the panel still override this 8-pixel
			// gap.
			panel.SetValue(StackPanel.SpacingProperty, 8.0, BindingPriority.Template);
			return panel;
		}

		/// <summary>
		/// A play entry: title, secondary line and a play button.
		/// </summary>
		public static object BuildEntry(IServiceProvider serviceProvider)
		{
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,8,Auto")
			};

			var textPanel = new StackPanel
			{
				Spacing = 1.0,
				VerticalAlignment = VerticalAlignment.Center
			};
			// With no column set, the text panel sits in column 0.
			grid.Children.Add(textPanel);

			var title = new TextBlock
			{
				FontWeight = FontWeight.SemiBold,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			textPanel.Children.Add(title);
			title.Classes.Add("ft-body-medium");
			title.Bind(TextBlock.TextProperty, new Binding("Title"));

			var subtitle = new TextBlock();
			textPanel.Children.Add(subtitle);
			subtitle.Classes.Add("ft-caption");
			// A resource observable keeps the brush in step if the resource changes later.
			subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Ft.Brush.Text.Secondary"));
			subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

			var playButton = new Button();
			grid.Children.Add(playButton);
			Grid.SetColumn(playButton, 2);
			playButton.Classes.Add("ft-button");
			playButton.Classes.Add("ft-primary");
			playButton.Classes.Add("ft-size-sm");
			// The caption is resolved once, while the entry is built, using the provider passed
			// in.
			playButton.Content = new TExtension("Играть").ProvideValue(serviceProvider);
			playButton.Bind(Button.IsEnabledProperty, new Binding("CanPlay"));
			playButton.Bind(AutomationProperties.NameProperty, new Binding("PlayAutomationName"));
			// The button's own DataContext is the item, so the command is taken from the nearest
			// ItemsControl ancestor's DataContext.
			playButton.Bind(Button.CommandProperty, new Binding("DataContext.PlayCommand")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ItemsControl)
				}
			});
			// An empty-path binding passes the whole item as the command parameter.
			playButton.Bind(Button.CommandParameterProperty, new Binding());

			return grid;
		}

		/// <summary>
		/// Vertical panel for the downloads.
		/// </summary>
		public static object BuildDownloadsPanel(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel();
			panel.SetValue(StackPanel.SpacingProperty, 8.0, BindingPriority.Template);
			return panel;
		}

		/// <summary>
		/// A download: status line, progress bar and detail caption.
		/// </summary>
		public static object BuildDownload(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel
			{
				Spacing = 4.0
			};

			var status = new TextBlock
			{
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			panel.Children.Add(status);
			status.Classes.Add("ft-body-small");
			status.Bind(TextBlock.TextProperty, new Binding("StatusText"));

			// Progress is read on a 0–100 scale, so a value of 42.5 fills 42.5% of the bar.
			var progressBar = new ProgressBar
			{
				Minimum = 0.0,
				Maximum = 100.0,
				Height = 6.0
			};
			panel.Children.Add(progressBar);
			progressBar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));

			var details = new TextBlock();
			panel.Children.Add(details);
			details.Classes.Add("ft-caption");
			details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("Ft.Brush.Text.Secondary"));
			details.Bind(TextBlock.TextProperty, new Binding("ProgressText"));

			return panel;
		}

		/// <summary>
		/// Vertical panel for a further list of the view.
		/// </summary>
		public static object BuildOtherItemsPanel(IServiceProvider serviceProvider)
		{
			var panel = new StackPanel();
			panel.SetValue(StackPanel.SpacingProperty, 8.0, BindingPriority.Template);
			return panel;
		}
	}
}
