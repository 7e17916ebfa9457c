/*
 * Builds in code the panel and item templates for a list of local servers, their connection links
 * and access checkboxes. Each factory returns new controls whose bindings resolve against the item
 * they display. Server items need Title, Address, Status, IsSelected and SelectCommand. Link items
 * bind to the item itself. Access items need Label and IsAllowed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main
{
    /// <summary>
    /// Список локальных серверов и ссылок для подключения.
    /// </summary>
    public partial class LocalServersView : UserControl
    {
        /// <summary>
        /// Each call to the template builds a new panel, so every items host gets its own instance
        /// with 4-pixel spacing.
        /// </summary>
        internal static readonly FuncTemplate<Panel?> ServerListPanelTemplate =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 4 });

        /// <summary>
        /// Both lambda arguments are ignored; the item reaches the button only through bindings
        /// once it becomes the DataContext.
        /// </summary>
        internal static readonly FuncDataTemplate<object> ServerItemTemplate =
            new FuncDataTemplate<object>((_, _) => CreateServerButton());

        internal static readonly FuncDataTemplate<object> LinkItemTemplate =
            new FuncDataTemplate<object>((_, _) => CreateLinkText());

        internal static readonly FuncTemplate<Panel?> AccessListPanelTemplate =
            new FuncTemplate<Panel?>(() => new WrapPanel());

        internal static readonly FuncDataTemplate<object> AccessItemTemplate =
            new FuncDataTemplate<object>((_, _) => CreateAccessCheckBox());

        internal static readonly FuncTemplate<Panel?> LinksPanelTemplate =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });

        public LocalServersView()
        {
            InitializeComponent();
        }

        private static Control CreateServerButton()
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("ft-button");
            // These two opposite bindings ("!" negates IsSelected) keep exactly one of
            // ft-secondary or ft-primary applied, and they swap when selection changes.
            button.BindClass("ft-secondary", new Binding("!IsSelected"), null);
            button.BindClass("ft-primary", new Binding("IsSelected"), null);
            // The accessible name comes from Title passed through LocFormat, with the format
            // string as the converter parameter.
            button.Bind(AutomationProperties.NameProperty, new Binding("Title")
            {
                Converter = LocFormat.Instance,
                ConverterParameter = "Сервер {0}"
            });
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));

            var content = new StackPanel();

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var address = new TextBlock();
            address.Classes.Add("ft-caption");
            address.Bind(TextBlock.TextProperty, new Binding("Address"));
            content.Children.Add(address);

            var status = new TextBlock();
            status.Classes.Add("ft-caption");
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            content.Children.Add(status);

            button.Content = content;
            return button;
        }

        private static Control CreateLinkText()
        {
            var text = new SelectableTextBlock();
            // A Binding with no path binds to the DataContext itself, so each link item is shown
            // as its own text.
            text.Bind(TextBlock.TextProperty, new Binding());
            // Resource observables keep the font, size and brush in step if these resources change
            // after the control is created.
            text.Bind(TextBlock.FontFamilyProperty, text.GetResourceObservable("Ft.FontFamily.Monospace"));
            text.Bind(TextBlock.FontSizeProperty, text.GetResourceObservable("Ft.FontSize.Code.Small"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("Ft.Brush.Text.Console"));
            return text;
        }

        private static Control CreateAccessCheckBox()
        {
            // The 16-pixel right margin spaces the checkboxes apart when the WrapPanel lays them
            // out in rows.
            var checkBox = new CheckBox
            {
                Margin = new Thickness(0, 0, 16, 0)
            };
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // IsChecked binds two-way by default, so toggling the box writes back to IsAllowed.
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsAllowed"));
            checkBox.Bind(AutomationProperties.NameProperty, new Binding("Label")
            {
                Converter = LocFormat.Instance,
                ConverterParameter = "Пустить {0}"
            });
            return checkBox;
        }
    }
}
