/*
 * Holds reusable Avalonia templates for showing items either as bordered cards or as plain
 * caption-and-value fields. Three panel templates lay items out in wrapping columns 236 or 220
 * units wide, or in a vertical stack. The two data templates ignore the item passed in and build
 * fresh controls that bind Address and Name from the inherited DataContext, so any item exposing
 * those properties can be shown.
 */
#nullable enable annotations
namespace SyneNix.App.Views.Custom.Main
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;

    public partial class BuildDetailsView : UserControl
    {
        private static class ItemTemplates
        {
            /// <summary>
            /// Each item gets a fixed 236-unit slot, so a card plus its 12-unit right margin wraps
            /// into even columns.
            /// </summary>
            public static readonly FuncTemplate<Panel?> WideItemsPanel = new(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 236
            });

            /// <summary>
            /// Both lambda parameters are discarded; values reach the card only through the
            /// bindings set up in BuildCard.
            /// </summary>
            public static readonly FuncDataTemplate<object> CardTemplate = new((_, _) => BuildCard());

            public static readonly FuncTemplate<Panel?> NarrowItemsPanel = new(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 220
            });

            public static readonly FuncDataTemplate<object> FieldTemplate = new((_, _) => BuildField());

            /// <summary>
            /// Stacks items vertically with 8 units between them instead of wrapping.
            /// </summary>
            public static readonly FuncTemplate<Panel?> ListItemsPanel = new(() => new StackPanel
            {
                Spacing = 8
            });

            private static Control BuildCard()
            {
                // Right and bottom margins of 12 leave gutters between wrapped cards without
                // adding space at the left or top edge.
                var border = new Border
                {
                    Margin = new Thickness(0, 0, 12, 12),
                    Padding = new Thickness(14, 12, 14, 12)
                };
                border.Classes.Add("ft-card");

                var stack = new StackPanel
                {
                    Spacing = 2
                };
                border.Child = stack;

                var caption = new TextBlock();
                stack.Children.Add(caption);
                caption.Classes.Add("ft-caption");
                // The resource observable re-resolves the brush when theme resources change, so
                // the caption colour follows the active theme.
                caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Ft.Brush.Text.Secondary"));
                caption.Bind(TextBlock.TextProperty, new Binding("Address"));

                var title = new TextBlock();
                stack.Children.Add(title);
                title.Classes.Add("ft-body-medium");
                title.FontWeight = FontWeight.SemiBold;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip repeats Name so text cut off by the ellipsis can still be read in
                // full.
                title.Bind(ToolTip.TipProperty, new Binding("Name"));
                title.Bind(TextBlock.TextProperty, new Binding("Name"));

                return border;
            }

            private static Control BuildField()
            {
                // Same caption-over-value layout as the card but with no border, and an 8-unit
                // bottom gap.
                var stack = new StackPanel
                {
                    Margin = new Thickness(0, 0, 12, 8),
                    Spacing = 2
                };

                var caption = new TextBlock();
                stack.Children.Add(caption);
                caption.Classes.Add("ft-caption");
                caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Ft.Brush.Text.Secondary"));
                caption.Bind(TextBlock.TextProperty, new Binding("Address"));

                var value = new TextBlock();
                stack.Children.Add(value);
                value.Classes.Add("ft-body-medium");
                value.TextTrimming = TextTrimming.CharacterEllipsis;
                value.Bind(TextBlock.TextProperty, new Binding("Name"));

                return stack;
            }
        }
    }
}
