/*
 * Builds, in code, the item cards and the list panel that the friends view uses for shared builds
 * and servers. Each card is a Border with the "ft-card" class around a two-column grid: a text
 * stack on the left and a small primary button on the right. Every text, visibility, label and
 * command is a binding by property name, so values come from whatever DataContext the card gets.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main
{
    public partial class FriendsView : UserControl
    {
        /// <summary>
        /// Shared-build card: its title row puts the Name next to a "new" badge, and it shows
        /// Subtitle and Details lines under it.
        /// </summary>
        private static Control BuildSharedBuildCard(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("ft-card");

            // The star column gives the text stack all spare width, and the Auto column sizes the
            // button to its content.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            card.Child = grid;

            var info = new StackPanel { Spacing = 2 };
            grid.Children.Add(info);

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            info.Children.Add(header);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(title);

            var newBadge = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            newBadge.Classes.Add("ft-caption");
            // The badge text is resolved through TExtension with the given service provider; the
            // result is either a binding, which stays live, or a plain value set once.
            var newText = new TExtension("· новая").ProvideValue(serviceProvider);
            if (newText is BindingBase newTextBinding)
            {
                newBadge.Bind(TextBlock.TextProperty, newTextBinding);
            }
            else
            {
                // A null result leaves Text null, so the badge shows nothing.
                newBadge.Text = newText?.ToString();
            }
            // The brush comes from a resource observable, so the foreground follows any later
            // change to the resource it resolves.
            newBadge.Bind(TextBlock.ForegroundProperty, newBadge.GetResourceObservable("Ft.Brush.Text.Info"));
            // The badge is visible only while the item's IsNew is true.
            newBadge.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            header.Children.Add(newBadge);

            var subtitle = new TextBlock();
            subtitle.Classes.Add("ft-caption");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            info.Children.Add(subtitle);

            var details = new TextBlock();
            details.Classes.Add("ft-caption");
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            info.Children.Add(details);

            var installButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(installButton, 1);
            installButton.Classes.Add("ft-button");
            installButton.Classes.Add("ft-primary");
            installButton.Classes.Add("ft-size-sm");
            // The caption is the item's ActionLabel, not fixed text.
            installButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            // The accessible name is built from Name through LocFormat.Instance with a pattern
            // holding {0}, so it can differ from the visible caption.
            installButton.Bind(AutomationProperties.NameProperty, new Binding("Name")
            {
                Converter = LocFormat.Instance,
                ConverterParameter = "Установить сборку {0}"
            });
            // Clicking runs the item's InstallCommand; the button follows that command's
            // CanExecute.
            installButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
            grid.Children.Add(installButton);

            return card;
        }

        private static Control BuildCardsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Spacing is set at Template priority, so a local value set later on the panel
            // replaces it.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Server card: the same layout with no badge and no Details line; its button binds
        /// ConnectCommand.
        /// </summary>
        private static Control BuildServerCard(IServiceProvider serviceProvider)
        {
            var card = new Border();
            card.Classes.Add("ft-card");

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            card.Child = grid;

            var info = new StackPanel { Spacing = 2 };
            grid.Children.Add(info);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            info.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Classes.Add("ft-caption");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            info.Children.Add(subtitle);

            var connectButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(connectButton, 1);
            connectButton.Classes.Add("ft-button");
            connectButton.Classes.Add("ft-primary");
            connectButton.Classes.Add("ft-size-sm");
            connectButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            // As on the build card, the accessible name uses a {0} pattern filled with the
            // server's Name.
            connectButton.Bind(AutomationProperties.NameProperty, new Binding("Name")
            {
                Converter = LocFormat.Instance,
                ConverterParameter = "Подключиться к {0}"
            });
            connectButton.Bind(Button.CommandProperty, new Binding("ConnectCommand"));
            grid.Children.Add(connectButton);

            return card;
        }
    }
}
