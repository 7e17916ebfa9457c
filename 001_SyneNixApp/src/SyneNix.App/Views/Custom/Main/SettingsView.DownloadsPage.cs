/*
 * Builds the downloads-and-storage settings page in code, as a scroll viewer around a vertical
 * stack of section headings, help text and labelled fields. Each field helper creates one input
 * control, registers it by name in a name scope owned by the page, gives it an accessible name
 * through Localize, binds it to a view-model path and wraps it in an FtSettingsField. None of the
 * bindings names a source, so they resolve against whatever data context the page inherits.
 * Localize passes each literal text through TExtension with a small service provider, then binds
 * or sets whatever comes back.
 */
using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    private Control BuildDownloadsPage()
    {
        // The scope is attached to the returned ScrollViewer below, so every control registered
        // through the field helpers can be looked up by name from the page even though no markup
        // loader created them.
        var names = new NameScope();
        var body = new StackPanel { Classes = { "ft-settings-body" } };
        var page = new ScrollViewer { Classes = { "ft-settings-page" }, Content = body };
        NameScope.SetNameScope(page, names);

        body.Children.Add(LocalizedText("ft-h3", "Загрузки и хранилище"));
        // Unlike the other texts on this page, this note is taken from
        // SettingsCatalog.NextOperationText as is and does not go through Localize.
        body.Children.Add(new TextBlock
        {
            Classes = { "ft-settings-help" },
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0, 2, 0, 0),
            Text = SettingsCatalog.NextOperationText
        });

        body.Children.Add(LocalizedText("ft-settings-section", "Источники модов"));
        var keysHelp = LocalizedText("ft-settings-help", "Ключи хранятся в зашифрованном хранилище и не показываются. Пустое поле оставляет сохранённый ключ; новый заменяет его.");
        keysHelp.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(keysHelp);

        // A null description makes Field skip the description property. The trailing strings are,
        // in order: box name, placeholder path, text path, clear-button name, clear-button
        // accessible name, visibility path and the key handed to ClearSecretCommand.
        body.Children.Add(SecretField(names, "Ключ CurseForge API", null,
            "CurseForgeKeyBox", "CurseForgeKeyPlaceholder", "CurseForgeKeyInput",
            "ClearCurseForgeKeyButton", "Удалить ключ CurseForge", "HasCurseForgeKey", "CurseForgeApiKey"));
        body.Children.Add(CheckField(names, "Напоминать, что CurseForge не подключён",
            "Без ключа моды CurseForge не ищутся; каталог говорит об этом над списком.",
            "ShowCurseForgeNoticeBox", "ShowCurseForgeNotice"));
        body.Children.Add(SecretField(names, "Токен Modrinth",
            "Нужен только для закрытых и скрытых проектов, доступных вашему аккаунту.",
            "ModrinthTokenBox", "ModrinthTokenPlaceholder", "ModrinthTokenInput",
            "ClearModrinthTokenButton", "Удалить токен Modrinth", "HasModrinthToken", "ModrinthApiToken"));
        body.Children.Add(SecretField(names, "Ключ Technic API", null,
            "TechnicKeyBox", "TechnicKeyPlaceholder", "TechnicKeyInput",
            "ClearTechnicKeyButton", "Удалить ключ Technic", "HasTechnicKey", "TechnicApiKey"));

        body.Children.Add(LocalizedText("ft-settings-section", "Зеркала загрузки"));
        body.Children.Add(UrlField(names, "Зеркало ресурсов игры",
            "Файлы версий, библиотеки и ассеты при запуске сборок. Пусто — официальные серверы Mojang.",
            "ResourceMirrorBox", "ResourceMirrorUrl"));
        body.Children.Add(CheckField(names, "Брать с зеркала и список версий Minecraft",
            "Без этого список версий и их установка из «Создать сборку» идут с серверов Mojang.",
            "CommunityMirrorsCheck", "UseMirrorForVersionList"));
        body.Children.Add(UrlField(names, "Зеркало старых библиотек FML",
            "Нужно только для Minecraft 1.5.2 и старше.",
            "LegacyFmlMirrorBox", "LegacyFmlMirrorUrl"));

        body.Children.Add(LocalizedText("ft-settings-section", "Лимиты места"));
        var usage = new TextBlock { Classes = { "ft-settings-help" }, Margin = new Thickness(0, 4, 0, 0) };
        usage.Bind(TextBlock.TextProperty, new Binding("StorageUsageText"));
        // The same path drives both text and visibility, so a null or empty StorageUsageText hides
        // the line instead of leaving an empty block.
        usage.Bind(Visual.IsVisibleProperty, new Binding("StorageUsageText") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(usage);
        // The control allows 0 to 10000 in steps of 10, with the lower bound of 0 fixed inside
        // NumberField. The last argument is the bound view-model path.
        body.Children.Add(NumberField(names, "Место под сборки, ГБ",
            "Новые сборки не создаются, если уже занято больше. 0 — без лимита. Существующие файлы не удаляются.",
            "StorageLimitBox", "Место под сборки", 10000m, 10m, "StorageLimitGb"));
        // Same shape as the storage field, but capped at 1000 with a step of 1.
        body.Children.Add(NumberField(names, "Сборок не больше", "0 — без лимита.",
            "InstanceCountLimitBox", "Сборок не больше", 1000m, 1m, "InstanceCountLimit"));
        body.Children.Add(SelectField(names, "При удалении сборки",
            "«Спрашивать» — выбор в карточке сборки. Удаление вместе с файлами всё равно подтверждается каждый раз: миры и настройки сборки не восстановить.",
            "DeletePolicySelect", SettingsViewModel.DeletePolicies, "DeletePolicyIndex"));
        body.Children.Add(SelectField(names, "Пакет клиентских модов",
            "Моды, которые вы хотите видеть в своих сборках (добавляются кнопкой «Установить…» → «В мой пакет» в «Модификации»). При создании сборки лаунчер проверяет, какие из них есть для её версии, и предлагает их.",
            "ClientModsModeSelect", SettingsViewModel.ClientModsModes, "ClientModsModeIndex"));

        // Mod rows flow in a wrap panel. The data template ignores both of its arguments and
        // builds a fresh row each time, leaving the row's bindings to resolve against each item as
        // its data context.
        var clientMods = new ItemsControl
        {
            Margin = new Thickness(0, 0, 0, 8),
            ItemsPanel = new FuncTemplate<Panel?>(CreateClientModsItemsPanel),
            ItemTemplate = new FuncDataTemplate<ClientPackageModViewModel>((_, _) => CreateClientPackageModRow())
        };
        clientMods.Bind(ItemsControl.ItemsSourceProperty, new Binding("ClientPackageMods"));
        // The whole list is hidden while HasClientPackageMods is false, which also drops its
        // bottom margin from the layout.
        clientMods.Bind(Visual.IsVisibleProperty, new Binding("HasClientPackageMods"));
        body.Children.Add(clientMods);

        body.Children.Add(SelectField(names, "Кэш картинок",
            "Баннеры серверов и значки модов. Старые картинки удаляются, когда кэш больше лимита.",
            "CacheLimitSelect", SettingsViewModel.CacheLimits, "CacheLimitIndex"));

        body.Children.Add(LocalizedText("ft-settings-section", "Папки"));
        var foldersHelp = LocalizedText("ft-settings-help", "Лаунчер хранит сборки, загрузки и журналы в своей папке данных. Эти пути задаются в settings.json; сам лаунчер файлы не переносит.");
        foldersHelp.Margin = new Thickness(0, 4, 0, 4);
        body.Children.Add(foldersHelp);

        // The resource is looked up starting from this view. If it is missing or is not an
        // IDataTemplate, the cast gives null and the folder list falls back to the control's
        // default item presentation.
        var folders = new ItemsControl { ItemTemplate = this.FindResource("ValueRowTemplate") as IDataTemplate };
        folders.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataFolders"));
        body.Children.Add(folders);

        return page;
    }

    /// <summary>
    /// Used as the ItemsPanel factory, so each call yields a new WrapPanel for the list that asks
    /// for one.
    /// </summary>
    private static Panel CreateClientModsItemsPanel() => new WrapPanel();

    /// <summary>
    /// The bindings here, Name and RemoveCommand, are relative to the item the row is generated
    /// for, so removal is handled by each item's own command rather than by the settings view
    /// model.
    /// </summary>
    private static Control CreateClientPackageModRow()
    {
        var name = new TextBlock { Classes = { "ft-body-small" }, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var remove = new Button { Classes = { "ft-button", "ft-ghost", "ft-size-sm" } };
        Localize(remove, ContentControl.ContentProperty, "Убрать");
        Localize(remove, AutomationProperties.NameProperty, "Убрать из пакета");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

        return new Border
        {
            Classes = { "ft-card" },
            Margin = new Thickness(0, 0, 8, 8),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { name, remove } }
        };
    }

    private static TextBlock LocalizedText(string className, string text)
    {
        var block = new TextBlock { Classes = { className } };
        Localize(block, TextBlock.TextProperty, text);
        return block;
    }

    /// <summary>
    /// Title and description are always localized. The description is optional, and IsStacked is
    /// only ever set to true here, never explicitly cleared.
    /// </summary>
    private static FtSettingsField Field(string title, string? description, bool stacked, Control content)
    {
        var field = new FtSettingsField();
        Localize(field, FtSettingsField.TitleProperty, title);
        if (description != null)
            Localize(field, FtSettingsField.DescriptionProperty, description);
        if (stacked)
            field.IsStacked = true;
        field.Content = content;
        return field;
    }

    private static FtSettingsField SecretField(INameScope names, string title, string? description,
        string boxName, string placeholderPath, string textPath,
        string clearName, string clearLabel, string hasValuePath, string secretKey)
    {
        // The box masks its input, and its text binds to a separate input path while the
        // placeholder comes from the view model, so a stored secret is never shown.
        var box = new TextBox { Classes = { "ft-input" }, PasswordChar = '●' };
        Register(names, box, boxName);
        Localize(box, AutomationProperties.NameProperty, title);
        box.Bind(TextBox.PlaceholderTextProperty, new Binding(placeholderPath));
        box.Bind(TextBox.TextProperty, new Binding(textPath));

        var clear = new Button { Classes = { "ft-button", "ft-secondary", "ft-size-sm" } };
        // The clear button sits in the Auto-width second column, and the box fills the remaining
        // star column.
        Grid.SetColumn(clear, 1);
        Register(names, clear, clearName);
        Localize(clear, ContentControl.ContentProperty, "Удалить");
        Localize(clear, AutomationProperties.NameProperty, clearLabel);
        clear.Bind(Visual.IsVisibleProperty, new Binding(hasValuePath));
        clear.Bind(Button.CommandProperty, new Binding("ClearSecretCommand"));
        // A plain string parameter lets the single ClearSecretCommand serve every secret field,
        // with the key telling it which secret to clear.
        clear.CommandParameter = secretKey;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { box, clear }
        };
        // Secret and URL fields pass stacked = true, while check, number and select fields pass
        // false.
        return Field(title, description, true, row);
    }

    private static FtSettingsField CheckField(INameScope names, string title, string description, string name, string path)
    {
        // The title goes only into the accessible name, because the visible label comes from the
        // surrounding field.
        var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Right };
        Register(names, check, name);
        Localize(check, AutomationProperties.NameProperty, title);
        check.Bind(CheckBox.IsCheckedProperty, new Binding(path));
        return Field(title, description, false, check);
    }

    private static FtSettingsField UrlField(INameScope names, string title, string description, string name, string path)
    {
        var box = new TextBox { Classes = { "ft-input" } };
        Register(names, box, name);
        Localize(box, AutomationProperties.NameProperty, title);
        box.Bind(TextBox.TextProperty, new Binding(path));
        // This placeholder is set as a literal and is not localized.
        box.PlaceholderText = "https://…";
        return Field(title, description, true, box);
    }

    private static FtSettingsField NumberField(INameScope names, string title, string description, string name,
        string automationName, decimal maximum, decimal increment, string path)
    {
        // FormatString "0" shows whole numbers only, and Minimum 0 matches the help texts where 0
        // means no limit.
        var number = new NumericUpDown
        {
            Width = 168,
            Minimum = 0m,
            Maximum = maximum,
            Increment = increment,
            FormatString = "0",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Register(names, number, name);
        Localize(number, AutomationProperties.NameProperty, automationName);
        number.Bind(NumericUpDown.ValueProperty, new Binding(path));
        return Field(title, description, false, number);
    }

    private static FtSettingsField SelectField(INameScope names, string title, string description, string name,
        IEnumerable items, string path)
    {
        var select = new ComboBox { MinWidth = 168, HorizontalAlignment = HorizontalAlignment.Right };
        Register(names, select, name);
        Localize(select, AutomationProperties.NameProperty, title);
        // Items are assigned once rather than bound. Only the selected index is two-way bound, so
        // the order of the passed collection must match the index values the view model reads and
        // writes.
        select.ItemsSource = items;
        select.Bind(ComboBox.SelectedIndexProperty, new Binding(path));
        return Field(title, description, false, select);
    }

    private static void Register(INameScope names, Control control, string name)
    {
        // Control.Name and the scope entry are kept identical, so a name must not repeat within
        // one page's scope.
        control.Name = name;
        names.Register(name, control);
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        // TExtension receives the literal text and a target description. A BindingBase result is
        // attached as a binding so the value can update later, and any other result is stored once
        // with SetValue.
        var value = new TExtension(text).ProvideValue(new LocalizationTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Minimal provider for ProvideValue. It answers IProvideValueTarget with itself, exposing the
    /// target object and property, and returns null for every other service type.
    /// </summary>
    private sealed class LocalizationTarget(object target, object property) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => target;

        public object TargetProperty => property;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
