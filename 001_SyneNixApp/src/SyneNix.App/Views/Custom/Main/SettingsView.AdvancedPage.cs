/*
 * Builds the Advanced settings page in code, mirroring what compiled XAML would produce. It
 * creates a scroll viewer holding a stack of headings, help text and two expanders: one with four
 * text boxes for launch commands, and one showing operator values. A shared BuildContext acts as
 * the service provider for markup extensions. Every element is pushed onto the context's parent
 * stack while its properties are set, and popped afterwards. This lets localization and
 * StaticResource lookups see the right target object and walk the right ancestors. The context's
 * name scope is attached to the root, so named controls are registered there.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    private partial class PageBuilders
    {
        public static object BuildAdvancedPage(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            // Publishes the target property through IProvideValueTarget only for the duration of
            // one extension call, then clears it so later calls cannot see a stale property.
            object? Provide(AvaloniaProperty property, Func<object?> provideValue)
            {
                context.ProvideTargetProperty = property;
                var value = provideValue();
                context.ProvideTargetProperty = null;
                return value;
            }

            // Extensions may return a binding, a plain value or UnsetValue. A binding is attached,
            // UnsetValue leaves the property untouched, and anything else, including null, is
            // written directly.
            void Assign(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else if (value != AvaloniaProperty.UnsetValue)
                    target.SetValue(property, value);
            }

            // The text is handed to TExtension and is not assigned verbatim. Whatever its
            // ProvideValue returns, binding or value, goes through Assign.
            void Localize(AvaloniaObject target, AvaloniaProperty property, string text) =>
                Assign(target, property, Provide(property, () => new TExtension(text).ProvideValue(context)));

            // Each call appends one stacked field wrapping a named text box. The field is pushed
            // before the box, so extensions see the field as target while its title is set and the
            // box while its own values are set. The two pops at the end restore the stack to the
            // caller's panel. Box names are registered in the page's single name scope, so each
            // call needs a distinct name; the four calls below use four different names.
            void AddCommandField(StackPanel panel, string title, string? description, string boxName, string source)
            {
                var field = new FtSettingsField();
                panel.Children.Add(field);
                context.PushParent(field);
                Localize(field, FtSettingsField.TitleProperty, title);
                if (description != null)
                    Localize(field, FtSettingsField.DescriptionProperty, description);
                field.IsStacked = true;

                var box = new TextBox();
                field.Content = box;
                context.PushParent(box);
                box.Name = boxName;
                context.AvaloniaNameScope.Register(boxName, box);
                box.Classes.Add("ft-input");
                // The field title doubles as the accessible name of the box, so screen readers
                // announce the same label that is shown.
                Localize(box, AutomationProperties.NameProperty, title);
                BindTo(box, TextBox.TextProperty, source);
                context.PopParent();
                context.PopParent();
            }

            var root = new ScrollViewer();
            // This must be set before any name is registered, because the setter attaches the
            // shared name scope to the root element.
            context.IntermediateRoot = root;
            context.PushParent(root);
            root.Classes.Add("ft-settings-page");

            var body = new StackPanel();
            root.Content = body;
            context.PushParent(body);
            body.Classes.Add("ft-settings-body");
            body.Spacing = 12;

            var heading = new TextBlock();
            body.Children.Add(heading);
            context.PushParent(heading);
            heading.Classes.Add("ft-h3");
            Localize(heading, TextBlock.TextProperty, "Расширенные");
            context.PopParent();

            var warning = new TextBlock();
            body.Children.Add(warning);
            context.PushParent(warning);
            warning.Classes.Add("ft-settings-help");
            Localize(warning, TextBlock.TextProperty, "Эти настройки нужны редко. Команды и аргументы выполняются на вашем компьютере при запуске любой сборки — указывайте только то, чему доверяете. Импортированные сборки их не задают.");
            context.PopParent();

            // This block is never pushed as a parent, and its text is assigned directly from
            // SettingsCatalog rather than through Localize, so no extension ever targets it.
            var nextLaunchNote = new TextBlock();
            body.Children.Add(nextLaunchNote);
            nextLaunchNote.Classes.Add("ft-settings-help");
            nextLaunchNote.FontStyle = FontStyle.Italic;
            nextLaunchNote.Margin = new Thickness(0, 2, 0, 0);
            nextLaunchNote.Text = SettingsCatalog.NextGameLaunchText;

            var launchExpander = new Expander();
            body.Children.Add(launchExpander);
            context.PushParent(launchExpander);
            launchExpander.Name = "LaunchCommandsExpander";
            context.AvaloniaNameScope.Register("LaunchCommandsExpander", launchExpander);
            launchExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
            Localize(launchExpander, HeaderedContentControl.HeaderProperty, "Аргументы JVM и команды запуска");
            Localize(launchExpander, AutomationProperties.NameProperty, "Аргументы JVM и команды запуска");

            var launchPanel = new StackPanel();
            launchExpander.Content = launchPanel;
            context.PushParent(launchPanel);
            // The last argument names the view-model property the box binds to. Using nameof keeps
            // it in step with SettingsViewModel if that property is renamed.
            AddCommandField(launchPanel, "Аргументы JVM", null, "JvmArgumentsBox", nameof(SettingsViewModel.CustomJvmArguments));
            AddCommandField(launchPanel, "Команда перед запуском", "Выполняется в папке сборки.", "PreLaunchBox", nameof(SettingsViewModel.PreLaunchCommand));
            AddCommandField(launchPanel, "Обёртка запуска", "Например, gamemoderun или prime-run.", "WrapperBox", nameof(SettingsViewModel.WrapperCommand));
            AddCommandField(launchPanel, "Команда после завершения игры", null, "PostExitBox", nameof(SettingsViewModel.PostExitCommand));
            // These pops close launchPanel and then launchExpander, returning the top of the stack
            // to body.
            context.PopParent();
            context.PopParent();

            var operatorExpander = new Expander();
            body.Children.Add(operatorExpander);
            context.PushParent(operatorExpander);
            operatorExpander.Name = "OperatorExpander";
            context.AvaloniaNameScope.Register("OperatorExpander", operatorExpander);
            operatorExpander.HorizontalAlignment = HorizontalAlignment.Stretch;
            Localize(operatorExpander, HeaderedContentControl.HeaderProperty, "Для разработчиков и операторов");
            Localize(operatorExpander, AutomationProperties.NameProperty, "Для разработчиков и операторов");

            var operatorPanel = new StackPanel();
            operatorExpander.Content = operatorPanel;
            context.PushParent(operatorPanel);
            operatorPanel.Spacing = 8;

            var operatorHelp = new TextBlock();
            operatorPanel.Children.Add(operatorHelp);
            context.PushParent(operatorHelp);
            operatorHelp.Classes.Add("ft-settings-help");
            Localize(operatorHelp, TextBlock.TextProperty, "Адреса сервисов и политики задаёт оператор в settings.json; здесь они только показаны, чтобы было видно, с какими серверами работает лаунчер.");
            context.PopParent();

            var values = new ItemsControl();
            operatorPanel.Children.Add(values);
            context.PushParent(values);
            // Items come from OperatorValues, and each row is rendered with a template resolved by
            // resource key. The lookup walks the context's Parents, so values, operatorPanel,
            // operatorExpander, body and root are searched before the outer provider's parents.
            BindTo(values, ItemsControl.ItemsSourceProperty, nameof(SettingsViewModel.OperatorValues));
            Assign(values, ItemsControl.ItemTemplateProperty,
                Provide(ItemsControl.ItemTemplateProperty, () => new StaticResourceExtension("ValueRowTemplate").ProvideValue(context)));
            context.PopParent();

            var unusedSettings = new TextBlock();
            operatorPanel.Children.Add(unusedSettings);
            context.PushParent(unusedSettings);
            unusedSettings.Name = "UnusedSettingsText";
            context.AvaloniaNameScope.Register("UnusedSettingsText", unusedSettings);
            unusedSettings.Classes.Add("ft-settings-help");
            unusedSettings.Margin = new Thickness(0, 8, 0, 0);
            BindTo(unusedSettings, TextBlock.TextProperty, nameof(SettingsViewModel.UnusedSettingsText));
            context.PopParent();

            // The four remaining pushes unwind innermost first: operatorPanel, operatorExpander,
            // body, root. The stack is then empty again.
            context.PopParent();
            context.PopParent();
            context.PopParent();
            context.PopParent();
            return root;
        }

        private static BuildContext CreateContext(IServiceProvider services) => new(services);

        /// <summary>
        /// What <see cref="BuildAdvancedPage"/> asks of the XAML compiler's context: the parents being built in front of the
        /// page's own parents (where <c>StaticResource</c> looks), the property a value is provided for, and the
        /// page's name scope, which the root carries.
        /// </summary>
        private sealed class BuildContext(IServiceProvider services) : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IProvideValueTarget
        {
            /// <summary>
            /// Holds the elements currently being built, innermost on top.
            /// </summary>
            private readonly Stack<object> _parents = new();
            private StyledElement? _root;

            public NameScope AvaloniaNameScope { get; } = new();

            public AvaloniaProperty? ProvideTargetProperty { get; set; }

            /// <summary>
            /// Assigning a non-null element also makes it the holder of AvaloniaNameScope, so names
            /// registered during the build resolve from the root.
            /// </summary>
            public StyledElement? IntermediateRoot
            {
                get => _root;
                set
                {
                    _root = value;
                    if (value is not null)
                        NameScope.SetNameScope(value, AvaloniaNameScope);
                }
            }

            /// <summary>
            /// Stack enumeration yields the innermost element first. The local chain is therefore
            /// searched before any parents the outer provider supplies; without an outer provider
            /// only the local chain is used.
            /// </summary>
            public IEnumerable<object> Parents =>
                services.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer
                    ? _parents.Concat(outer.Parents)
                    : _parents;

            /// <summary>
            /// Falls back to the root when nothing is pushed. The pushes in BuildAdvancedPage keep
            /// the stack non-empty whenever an extension runs.
            /// </summary>
            public object TargetObject => _parents.Count > 0 ? _parents.Peek() : _root!;

            public object TargetProperty => ProvideTargetProperty!;

            public void PushParent(object parent) => _parents.Push(parent);

            public void PopParent() => _parents.Pop();

            /// <summary>
            /// Answers itself for the two interfaces it implements and forwards every other service
            /// request, for example resource or URI services, to the wrapped provider.
            /// </summary>
            public object? GetService(Type serviceType) =>
                serviceType == typeof(IAvaloniaXamlIlParentStackProvider) || serviceType == typeof(IProvideValueTarget)
                    ? this
                    : services.GetService(serviceType);
        }
    }
}
