/*
 * Builds three pieces of the play screen in code rather than markup: a card for a recently used
 * instance, an empty stack that holds friend entries, and a single stretched friend card. The
 * instance card creates no data of its own; its bindings resolve against whatever object becomes
 * its DataContext, which must offer Name, Subtitle, BadgeText, Build, IsRunning, PlayToolTip and
 * PlayCommand. Colors, radius and the play icon come from resources and style classes, so the
 * card's look is mostly set by styles matched to those classes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SyneNix.App.Controls.Layout;
using SyneNix.App.Localization;
using SyneNix.App.Views.Components.Cards;
using SyneNix.App.Views.Components.Instances;
using Path = Avalonia.Controls.Shapes.Path;

namespace SyneNix.App.Views.Custom.Main;

public partial class PlayView : UserControl
{
    private static Control BuildRecentInstanceCard()
    {
        var banner = new BuildBanner { GlyphSize = 112 };

        // Darkens the banner from transparent near the top to mostly opaque black at the bottom so
        // the white title text stays readable; it ignores hit testing so pointer input reaches the
        // controls under it.
        var shade = new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(0x00000000), 0.15),
                    new GradientStop(Color.FromUInt32(0xD9000000), 1),
                },
            },
        };

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 10, 0, 0),
            Child = badgeText,
        };
        badge.Classes.Add("ft-banner-pill");

        // The fill is fully transparent, so only the stroke draws the glyph.
        var playIcon = new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            Fill = new ImmutableSolidColorBrush(0x00FFFFFF),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        playIcon.Bind(Path.DataProperty, playIcon.GetResourceObservable("Ft.Icon.Play"));
        // The stroke follows the Foreground of the enclosing Button found in the visual tree, so
        // the icon changes color with the button's states and styles.
        playIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        });

        var playButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 8, 0),
            Content = playIcon,
        };
        playButton.Classes.Add("ft-recent-play");
        playButton.Bind(ToolTip.TipProperty, new Binding("PlayToolTip"));
        // The accessible name is built by passing Name through the converter with this format
        // parameter.
        playButton.Bind(AutomationProperties.NameProperty, new Binding("Name")
        {
            Converter = LocFormat.Instance,
            ConverterParameter = "Играть {0}",
        });
        // The leading "!" negates IsRunning, so the button is disabled while the instance is
        // running.
        playButton.Bind(IsEnabledProperty, new Binding("!IsRunning"));
        playButton.Bind(Button.CommandProperty, new Binding("PlayCommand"));

        var icon = new BuildIcon
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            GlyphMargin = new Thickness(9),
        };
        // Rebinds the icon's DataContext to the Build object, so its own bindings resolve against
        // that build and not the card's item.
        icon.Bind(DataContextProperty, new Binding("Build"));

        var iconFrame = new Border { Child = icon };
        iconFrame.Classes.Add("ft-recent-card-icon");

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("ft-body-medium");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(ToolTip.TipProperty, new Binding("Name"));

        var caption = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xE0FFFFFF),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        caption.Classes.Add("ft-caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Subtitle"));

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
        };
        Grid.SetColumn(texts, 2);
        texts.Children.Add(title);
        texts.Children.Add(caption);

        // Columns are the icon, a fixed 10-pixel gap and the remaining width; the icon frame stays
        // in column 0 by default while the texts go to column 2.
        var info = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,10,*"),
            Margin = new Thickness(12, 0, 12, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        info.Children.Add(iconFrame);
        info.Children.Add(texts);

        // Children stack in insertion order, so the banner is at the back, then the shade, and the
        // badge, play button and info row sit on top.
        var content = new Panel();
        content.Children.Add(banner);
        content.Children.Add(shade);
        content.Children.Add(badge);
        content.Children.Add(playButton);
        content.Children.Add(info);

        var card = new RoundedClipBorder
        {
            ClipToBounds = true,
            Child = content,
        };
        card.Classes.Add("ft-recent-card");
        // Reading the radius as a resource observable lets the corners update if the resource
        // changes.
        card.Bind(Border.CornerRadiusProperty, card.GetResourceObservable("Ft.Radius.Large"));

        return card;
    }

    private static Panel BuildFriendsPanel()
    {
        var panel = new StackPanel();
        // These values are set at template priority, not as local values, so a local value can
        // still replace them.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        panel.SetValue(MarginProperty, new Thickness(0, 0, 10, 0), BindingPriority.Template);
        return panel;
    }

    private static Control BuildFriendCard()
    {
        return new FriendCard { HorizontalAlignment = HorizontalAlignment.Stretch };
    }
}
