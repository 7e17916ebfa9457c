/*
 * Builds the General settings page entirely in code and returns it wrapped in a scroll viewer. The
 * order of the Children.Add calls is the order on screen: heading and help text, the language
 * selector, a section of in-game toggles, then the about rows and version text. Controls bind by
 * property-name strings against the inherited DataContext, so renaming a view-model property
 * breaks the binding silently at runtime. Section and SwitchField produce the localized headings
 * and toggle rows; the Russian strings act as keys passed to TExtension.
 */
namespace SyneNix.App.Views.Custom.Main;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// A new control tree is created on every call, so calling this twice yields two independent
    /// pages with separate bindings.
    /// </summary>
    private Control BuildGeneralPage()
    {
        StackPanel body = new()
        {
            Classes = { "ft-settings-body" }
        };

        body.Children.Add(new TextBlock
        {
            Classes = { "ft-h3" },
            [!TextBlock.TextProperty] = new TExtension("Общие").ToBinding()
        });

        body.Children.Add(new TextBlock
        {
            Classes = { "ft-settings-help" },
            Margin = new Thickness(0, 4, 0, 0),
            [!TextBlock.TextProperty] = new TExtension("Что делает лаунчер, пока вы играете.").ToBinding()
        });

        // Text is assigned once from SettingsCatalog.NextGameLaunchText when the page is built,
        // not through a binding like the surrounding texts.
        body.Children.Add(new TextBlock
        {
            Classes = { "ft-settings-help" },
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0, 2, 0, 0),
            Text = SettingsCatalog.NextGameLaunchText
        });

        // SelectedIndex is bound rather than SelectedItem, so the view model's index refers to
        // positions in SettingsViewModel.Languages, and reordering that list changes which
        // language each index means. The automation name is needed because the combo box carries
        // no label of its own.
        ComboBox languageSelect = new()
        {
            Name = "LanguageSelect",
            Classes = { "ft-select" },
            MinWidth = 240,
            [!AutomationProperties.NameProperty] = new TExtension("Язык").ToBinding(),
            ItemsSource = SettingsViewModel.Languages,
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedLanguageIndex")
        };

        // The combo box becomes the field's content, so the field supplies the visible title,
        // description and effect note around it.
        body.Children.Add(new FtSettingsField
        {
            [!FtSettingsField.TitleProperty] = new TExtension("Язык").ToBinding(),
            [!FtSettingsField.DescriptionProperty] = new TExtension("«Как в системе» — русский для русской Windows, иначе английский.").ToBinding(),
            EffectText = SettingsCatalog.AfterRestartText,
            Content = languageSelect
        });

        body.Children.Add(Section("Лаунчер во время игры"));

        // Each toggle binds IsChecked to a boolean by path string; the Name values give each
        // checkbox a stable identifier for lookup.
        body.Children.Add(SwitchField(
            "Прятать лаунчер, пока открыта игра",
            new CheckBox
            {
                Name = "HideLauncherCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("HideLauncherWhileGameRunning")
            }));

        body.Children.Add(SwitchField(
            "Закрывать лаунчер, когда игра закрыта",
            new CheckBox
            {
                Name = "CloseLauncherCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("CloseLauncherOnGameExit")
            },
            "Кроме сбоя игры: тогда лаунчер остаётся открытым и показывает причину."));

        body.Children.Add(SwitchField(
            "Показывать консоль игры при запуске",
            new CheckBox
            {
                Name = "ConsoleOnStartCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("ShowConsoleOnStart")
            }));

        body.Children.Add(SwitchField(
            "Показывать консоль при сбое игры",
            new CheckBox
            {
                Name = "ConsoleOnCrashCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("ShowConsoleOnCrash")
            }));

        body.Children.Add(SwitchField(
            "Запоминать сбои игры между запусками лаунчера",
            new CheckBox
            {
                Name = "RememberGameCrashesCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("RememberGameCrashes")
            },
            "Безопасный режим предлагается после второго сбоя подряд. Включите, чтобы счёт сбоев не обнулялся при перезапуске лаунчера."));

        body.Children.Add(SwitchField(
            "Закрывать консоль после игры без ошибок",
            new CheckBox
            {
                Name = "HideConsoleOnExitCheck",
                [!ToggleButton.IsCheckedProperty] = new Binding("HideConsoleOnCleanExit")
            }));

        body.Children.Add(Section("О лаунчере"));

        // The "as" cast yields null if ValueRowTemplate is missing or is not an IDataTemplate,
        // leaving the rows without that template.
        body.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AboutRows"),
            ItemTemplate = this.FindResource("ValueRowTemplate") as IDataTemplate
        });

        SelectableTextBlock versionText = new()
        {
            Name = "LauncherVersionText",
            Margin = new Thickness(0, 6, 0, 0),
            [!TextBlock.TextProperty] = new Binding("LauncherVersion")
        };
        // GetResourceObservable keeps these three properties following the resources if they
        // change later, unlike the one-time FindResource lookup above.
        versionText.Bind(TextBlock.FontFamilyProperty, versionText.GetResourceObservable("Ft.FontFamily.Primary"));
        versionText.Bind(TextBlock.FontSizeProperty, versionText.GetResourceObservable("Ft.FontSize.Body.Medium"));
        versionText.Bind(TextBlock.ForegroundProperty, versionText.GetResourceObservable("Ft.Brush.Text.Secondary"));
        body.Children.Add(versionText);

        return new ScrollViewer
        {
            Classes = { "ft-settings-page" },
            Content = body
        };
    }

    /// <summary>
    /// The key is resolved through TExtension, so the heading text comes from the binding rather
    /// than being shown as written.
    /// </summary>
    private static TextBlock Section(string titleKey)
    {
        return new TextBlock
        {
            Classes = { "ft-settings-section" },
            [!TextBlock.TextProperty] = new TExtension(titleKey).ToBinding()
        };
    }

    /// <summary>
    /// Mutates the checkbox it is given, so each call needs its own CheckBox instance. The same key
    /// feeds both the visible title and the automation name, keeping the screen-reader name in step
    /// with the label.
    /// </summary>
    private static FtSettingsField SwitchField(string titleKey, CheckBox toggle, string? descriptionKey = null)
    {
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        toggle[!AutomationProperties.NameProperty] = new TExtension(titleKey).ToBinding();

        FtSettingsField field = new()
        {
            [!FtSettingsField.TitleProperty] = new TExtension(titleKey).ToBinding(),
            Content = toggle
        };

        // When no description key is passed, DescriptionProperty is left unbound at its default.
        if (descriptionKey is not null)
        {
            field[!FtSettingsField.DescriptionProperty] = new TExtension(descriptionKey).ToBinding();
        }

        return field;
    }
}
