/*
 * Builds the "Game and Java" settings page in code: a scroll viewer whose stacked body holds
 * headers, help text and labelled fields. Each input binds by path to a property of the inherited
 * data context. Each input is named and registered in a NameScope attached to the page itself, so
 * it can later be found by name within that page. Visible text goes through SetLocalized, which
 * runs TExtension and either binds or sets the result. The Java provider and package-type fields
 * are shown only while AutoDownloadJava is true.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Services;
using SyneNix.Core.Services.Minecraft;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Returns a new, self-contained page each call; nothing is cached, so the controls and the
    /// name scope belong to the returned tree.
    /// </summary>
    private static Control BuildGameAndJavaPage()
    {
        var page = new ScrollViewer();
        page.Classes.Add("ft-settings-page");
        // The scope must be attached before any Register call, so that every named control below
        // resolves within this page rather than the hosting view.
        var scope = new NameScope();
        NameScope.SetNameScope(page, scope);

        var body = new StackPanel();
        body.Classes.Add("ft-settings-body");
        page.Content = body;

        var header = new TextBlock();
        header.Classes.Add("ft-h3");
        SetLocalized(header, TextBlock.TextProperty, "Игра и Java");
        body.Children.Add(header);

        var intro = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        intro.Classes.Add("ft-settings-help");
        SetLocalized(intro, TextBlock.TextProperty, "Общие значения для всех сборок. В настройках сборки их можно переопределить.");
        body.Children.Add(intro);

        // Unlike the other texts, this one is assigned directly from SettingsCatalog and not
        // passed through SetLocalized.
        var nextLaunch = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0, 2, 0, 0),
            Text = SettingsCatalog.NextGameLaunchText
        };
        nextLaunch.Classes.Add("ft-settings-help");
        body.Children.Add(nextLaunch);

        // The section title "Java" below passes localized: false and is shown as the literal
        // string, while this one is looked up as a key.
        body.Children.Add(CreateSection(localized: true, "Окно и память"));

        // Width is limited to 640–7680 and height to 480–4320, both in steps of 10; these limits
        // repeat the help text on the next field, so change both together.
        var windowSize = CreateRangeRow(
            CreateNumberBox(scope, "WindowWidthBox", 640m, 7680m, 10m, "Ширина окна", "WindowWidth"),
            "×",
            CreateNumberBox(scope, "WindowHeightBox", 480m, 4320m, 10m, "Высота окна", "WindowHeight"));
        body.Children.Add(CreateField("Размер окна игры", "Ширина 640–7680, высота 480–4320 пикселей.", windowSize));

        var fullscreen = CreateCheck(scope, "FullscreenCheck", "Полноэкранный режим", "Fullscreen");
        body.Children.Add(CreateField("Полноэкранный режим", null, fullscreen));

        // Both memory boxes share the same 512–65536 bounds and step of 256, so the up/down arrows
        // move by 256 MB.
        var memory = CreateRangeRow(
            CreateNumberBox(scope, "MinMemoryBox", 512m, 65536m, 256m, "Память: минимум, МБ", "MinMemoryMb"),
            "–",
            CreateNumberBox(scope, "MaxMemoryBox", 512m, 65536m, 256m, "Память: максимум, МБ", "MaxMemoryMb"));
        body.Children.Add(CreateField("Память для игры, МБ", "Минимум от 512 МБ, максимум до 65536 МБ и не меньше минимума.", memory));

        body.Children.Add(CreateSection(localized: false, "Java"));

        var policy = CreateChoiceBox(scope, "JavaPolicyBox", "Выбор версии Java", SettingsViewModel.JavaPolicies, "JavaPolicyIndex");
        body.Children.Add(CreateField(
            "Выбор версии Java",
            "«Новейшая» используется там, где это работает: Minecraft 1.20.5+ на vanilla/Fabric/Quilt. Forge и NeoForge получают ближайшую подходящую версию, Minecraft 1.16 и старше — Java 8.",
            policy));

        var autoDownload = CreateCheck(scope, "AutoDownloadJavaCheck", "Скачивать нужную Java автоматически", "AutoDownloadJava");
        body.Children.Add(CreateField(
            "Скачивать нужную Java автоматически",
            "Если подходящей Java на компьютере нет (например, Java 25 для Minecraft 26.x).",
            autoDownload));

        var provider = CreateChoiceBox(scope, "JavaProviderBox", "Откуда скачивать Java", SettingsViewModel.JavaProviders, "JavaProviderIndex");
        var providerField = CreateField("Откуда скачивать Java", "Если там нет нужной версии — из других источников.", provider);
        // Bound directly to the AutoDownloadJava path, so the field hides as soon as the checkbox
        // above is cleared; the package-type field does the same.
        providerField.Bind(Visual.IsVisibleProperty, new Binding("AutoDownloadJava"));
        body.Children.Add(providerField);

        var packageType = CreateChoiceBox(scope, "JavaPackageTypeBox", "Тип пакета Java", SettingsViewModel.JavaPackageTypes, "JavaPackageTypeIndex");
        var packageTypeField = CreateField("Тип пакета Java", null, packageType);
        packageTypeField.Bind(Visual.IsVisibleProperty, new Binding("AutoDownloadJava"));
        body.Children.Add(packageTypeField);

        // The expander is registered in the scope like the inputs, and its content is assigned
        // only after the path field is built.
        var manualJava = Register(scope, "ManualJavaExpander", new Expander
        {
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        SetLocalized(manualJava, Expander.HeaderProperty, "Указать Java вручную");
        SetLocalized(manualJava, AutomationProperties.NameProperty, "Указать Java вручную");

        var javaPath = Register(scope, "JavaPathBox", new TextBox());
        javaPath.Classes.Add("ft-input");
        SetLocalized(javaPath, AutomationProperties.NameProperty, "Свой путь к Java");
        javaPath.Bind(TextBox.TextProperty, new Binding("JavaPath"));
        // The placeholder is a fixed hint and is not localized; it does not set JavaPath, which
        // stays empty until the user types.
        javaPath.PlaceholderText = "C:\\Program Files\\Java\\jdk-21\\bin\\javaw.exe";

        var javaPathField = CreateField("Свой путь к java или javaw", "Пустое поле — автовыбор (рекомендуется).", javaPath);
        // Stacked layout places the wide path box under its title instead of beside it.
        javaPathField.IsStacked = true;
        manualJava.Content = javaPathField;
        body.Children.Add(manualJava);

        return page;
    }

    /// <summary>
    /// When localized is true the text is treated as a lookup key; otherwise it is shown exactly as
    /// passed.
    /// </summary>
    private static TextBlock CreateSection(bool localized, string text)
    {
        var section = new TextBlock();
        section.Classes.Add("ft-settings-section");
        if (localized)
            SetLocalized(section, TextBlock.TextProperty, text);
        else
            section.Text = text;
        return section;
    }

    /// <summary>
    /// A null description skips the description property entirely, leaving it unset rather than
    /// bound to an empty key.
    /// </summary>
    private static FtSettingsField CreateField(string title, string? description, object content)
    {
        var field = new FtSettingsField();
        SetLocalized(field, FtSettingsField.TitleProperty, title);
        if (description != null)
            SetLocalized(field, FtSettingsField.DescriptionProperty, description);
        field.Content = content;
        return field;
    }

    /// <summary>
    /// Lays out first, separator, second in that order, right-aligned with 8 units between them;
    /// the separator uses the help-text style so it reads as secondary text.
    /// </summary>
    private static StackPanel CreateRangeRow(Control first, string separator, Control second)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var separatorText = new TextBlock
        {
            Text = separator,
            VerticalAlignment = VerticalAlignment.Center
        };
        separatorText.Classes.Add("ft-settings-help");
        row.Children.Add(first);
        row.Children.Add(separatorText);
        row.Children.Add(second);
        return row;
    }

    /// <summary>
    /// FormatString "0" shows whole numbers only, while the bound value remains a decimal
    /// constrained by minimum, maximum and increment.
    /// </summary>
    private static NumericUpDown CreateNumberBox(NameScope scope, string name, decimal minimum, decimal maximum, decimal increment, string automationName, string valuePath)
    {
        var box = Register(scope, name, new NumericUpDown
        {
            Width = 168,
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            FormatString = "0"
        });
        SetLocalized(box, AutomationProperties.NameProperty, automationName);
        box.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
        return box;
    }

    private static CheckBox CreateCheck(NameScope scope, string name, string automationName, string checkedPath)
    {
        // The checkbox is right-aligned so it sits at the trailing edge of its field, like the
        // range rows.
        var check = Register(scope, name, new CheckBox { HorizontalAlignment = HorizontalAlignment.Right });
        SetLocalized(check, AutomationProperties.NameProperty, automationName);
        check.Bind(CheckBox.IsCheckedProperty, new Binding(checkedPath));
        return check;
    }

    /// <summary>
    /// The selection binds by index, so the order of items must match the index values the bound
    /// property uses.
    /// </summary>
    private static ComboBox CreateChoiceBox(NameScope scope, string name, string automationName, IEnumerable items, string indexPath)
    {
        var box = Register(scope, name, new ComboBox { MinWidth = 280 });
        SetLocalized(box, AutomationProperties.NameProperty, automationName);
        box.ItemsSource = items;
        box.Bind(ComboBox.SelectedIndexProperty, new Binding(indexPath));
        return box;
    }

    /// <summary>
    /// Sets Name and registers the control under the same string, so each name must be unique
    /// within the scope.
    /// </summary>
    private static T Register<T>(NameScope scope, string name, T control) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// TExtension is given a target provider so it can produce a value for this object and
    /// property; a binding result is attached so the text can update later, any other result is set
    /// once.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(new ValueTargetProvider(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider for markup extensions used from code; it answers only
    /// IProvideValueTarget, with itself, and returns null for every other service type.
    /// </summary>
    private sealed class ValueTargetProvider : IServiceProvider, IProvideValueTarget
    {
        public ValueTargetProvider(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
