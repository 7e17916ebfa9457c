/*
 * Builds the Appearance settings page in code as a scroll viewer around a vertical stack of
 * settings fields, ending with a live preview card. Each field pairs a localized title and
 * description with an editor control whose value, visibility or enabled state is bound by property
 * path to the page's data context. The private helpers run in a fixed chain: NewField makes the
 * field, NewSelect makes a combo box, Register adds named controls to the optional name scope,
 * Localize sets text through TExtension, and BindTo binds to the data context. Every call receives
 * the same service provider, so all Localize calls and name registrations share one context.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    private partial class PageBuilders
    {
        /// <summary>
        /// Returns the ScrollViewer as object; the entries appear on the page in the order they are
        /// added to pageBody below.
        /// </summary>
        public static object BuildAppearancePage(IServiceProvider serviceProvider)
        {
            // The name scope may be absent; Register then skips registration, and the controls are
            // still built and bound but cannot be found by name.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            // The page body is set as the viewer's content before it is filled, so the whole stack
            // scrolls as one block.
            var root = new ScrollViewer();
            root.Classes.Add("ft-settings-page");

            var pageBody = new StackPanel();
            pageBody.Classes.Add("ft-settings-body");
            root.Content = pageBody;

            var heading = new TextBlock { Classes = { "ft-h3" } };
            // Heading text goes through Localize rather than a plain assignment, so it can be a
            // binding or observable instead of a fixed string.
            Localize(heading, TextBlock.TextProperty, "Оформление", serviceProvider);
            pageBody.Children.Add(heading);

            var help = new TextBlock
            {
                Classes = { "ft-settings-help" },
                Margin = new Thickness(0, 4, 0, 0)
            };
            Localize(help, TextBlock.TextProperty, "Главный экран, тема, цвет, фон и размер интерфейса. Анимации и эффекты — в разделе «Производительность».", serviceProvider);
            pageBody.Children.Add(help);

            // This note is assigned directly from SettingsCatalog.ImmediateText and does not go
            // through Localize, so whatever that value is, it is shown as is.
            pageBody.Children.Add(new TextBlock
            {
                Classes = { "ft-settings-help" },
                FontStyle = FontStyle.Italic,
                Margin = new Thickness(0, 2, 0, 0),
                Text = SettingsCatalog.ImmediateText
            });

            // Главный экран
            var homeLayoutField = NewField("Главный экран", "«Витрина серверов» — популярные серверы CalbeTia. «Выбранная сборка» — большая карточка одной сборки с кнопкой «Играть»; сборку можно сменить прямо на главном экране.", serviceProvider);
            // The effect text is a fixed localized note here; the custom accent and custom theme
            // fields below bind the same property to a status string instead.
            Localize(homeLayoutField, FtSettingsField.EffectTextProperty, "Применяется после «Сохранить»: откройте «Играть».", serviceProvider);
            // SelectedHomeLayout binds to SelectedIndex, so the data context holds a position in
            // SettingsViewModel.HomeLayouts, not the item itself; the same holds for every
            // NewSelect call.
            homeLayoutField.Content = NewSelect("HomeLayoutSelect", "Главный экран", SettingsViewModel.HomeLayouts, "SelectedHomeLayout", 240, nameScope, serviceProvider);
            pageBody.Children.Add(homeLayoutField);

            // Тема
            var themeField = NewField("Тема", "Графит, светлая, ретро, высокий контраст, минимальная, пиксель, витрина или мастерская.", serviceProvider);
            themeField.Content = NewSelect("ThemeSelect", "Тема", SettingsViewModel.Themes, "SelectedTheme", 240, nameScope, serviceProvider);
            pageBody.Children.Add(themeField);

            // Акцентный цвет
            var accentField = NewField("Акцентный цвет", "Цвет кнопок, выделения и ссылок. Доступен в тёмной и светлой темах; остальные темы сохраняют свой цвет.", serviceProvider);
            var accentSelect = NewSelect("AccentSelect", "Акцентный цвет", SettingsViewModel.Accents, "SelectedAccent", 240, nameScope, serviceProvider);
            // Only this select is gated by an extra enabled binding, so the list can stay visible
            // while the data context turns it off.
            BindTo(accentSelect, InputElement.IsEnabledProperty, "IsAccentSelectable");
            accentField.Content = accentSelect;
            pageBody.Children.Add(accentField);

            // Свой цвет акцента
            var customAccentField = NewField("Свой цвет акцента", "Любой цвет в формате #RRGGBB. Оттенки кнопок и выделения подбираются так, чтобы текст оставался читаемым.", serviceProvider);
            // Both the status line and the field's visibility come from the data context, so this
            // field can appear and disappear while the page is open.
            BindTo(customAccentField, FtSettingsField.EffectTextProperty, "CustomAccentStatus");
            BindTo(customAccentField, Visual.IsVisibleProperty, "IsCustomAccentVisible");
            // MaxLength 7 matches the "#RRGGBB" form: one '#' plus six hex digits, so a longer
            // value cannot be typed into the box.
            var customAccentBox = Register(new TextBox
            {
                Name = "CustomAccentBox",
                Classes = { "ft-input" },
                Width = 168,
                MaxLength = 7,
                HorizontalAlignment = HorizontalAlignment.Right
            }, nameScope);
            Localize(customAccentBox, AutomationProperties.NameProperty, "Свой цвет акцента", serviceProvider);
            // The box text is bound directly to CustomAccentText; this code does no checking, so
            // any check of the typed value happens in the data context.
            BindTo(customAccentBox, TextBox.TextProperty, "CustomAccentText");
            customAccentField.Content = customAccentBox;
            pageBody.Children.Add(customAccentField);

            // Фон страниц
            var backgroundModeField = NewField("Фон страниц", "Градиент цвета акцента, узор или своя картинка под страницами. Карточки остаются непрозрачными.", serviceProvider);
            backgroundModeField.Content = NewSelect("BackgroundModeSelect", "Фон страниц", SettingsViewModel.BackgroundModes, "SelectedBackground", 240, nameScope, serviceProvider);
            pageBody.Children.Add(backgroundModeField);

            // Картинка фона
            var backgroundImageField = NewField("Картинка фона", "PNG или JPEG до 20 МБ. Копия сохраняется в папке лаунчера.", serviceProvider);
            // The whole image row, including the file name and the Choose button, is shown or
            // hidden through this one visibility binding.
            BindTo(backgroundImageField, Visual.IsVisibleProperty, "IsBackgroundImageVisible");
            var backgroundImagePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var backgroundImageName = new TextBlock
            {
                Classes = { "ft-settings-help" },
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The displayed file name is capped at 220 pixels wide and trimmed with an ellipsis,
            // so a long name cannot push the button out of the row.
            BindTo(backgroundImageName, TextBlock.TextProperty, "BackgroundImageName");
            backgroundImagePanel.Children.Add(backgroundImageName);
            var chooseBackgroundButton = Register(new Button
            {
                Name = "ChooseBackgroundButton",
                Classes = { "ft-button", "ft-secondary", "ft-size-sm" }
            }, nameScope);
            Localize(chooseBackgroundButton, ContentControl.ContentProperty, "Выбрать…", serviceProvider);
            // The button only invokes ChooseBackgroundImageCommand; picking and copying the file
            // is done by whatever the command runs.
            BindTo(chooseBackgroundButton, Button.CommandProperty, "ChooseBackgroundImageCommand");
            backgroundImagePanel.Children.Add(chooseBackgroundButton);
            backgroundImageField.Content = backgroundImagePanel;
            pageBody.Children.Add(backgroundImageField);

            // Затемнение фона
            var backgroundDimField = NewField("Затемнение фона, %", "Насколько страница закрывает фон: 70–95 %. Чем выше, тем спокойнее и читаемее.", serviceProvider);
            // The dim control is hidden through IsBackgroundDimVisible rather than disabled, in
            // the same way as the background image field.
            BindTo(backgroundDimField, Visual.IsVisibleProperty, "IsBackgroundDimVisible");
            // The spinner limits entry to 70–95 in steps of 5 (for example 70 → 75 → … → 95), and
            // FormatString "0" shows whole numbers without decimals.
            var backgroundDimBox = Register(new NumericUpDown
            {
                Name = "BackgroundDimBox",
                Width = 168,
                Minimum = 70m,
                Maximum = 95m,
                Increment = 5m,
                FormatString = "0",
                HorizontalAlignment = HorizontalAlignment.Right
            }, nameScope);
            Localize(backgroundDimBox, AutomationProperties.NameProperty, "Затемнение фона", serviceProvider);
            // Value is bound to BackgroundDim; the Minimum and Maximum above bound what the
            // spinner itself produces.
            BindTo(backgroundDimBox, NumericUpDown.ValueProperty, "BackgroundDim");
            backgroundDimField.Content = backgroundDimBox;
            pageBody.Children.Add(backgroundDimField);

            // Масштаб интерфейса
            var uiScaleField = NewField("Масштаб интерфейса", "Размер текста и элементов лаунчера поверх масштаба экрана Windows.", serviceProvider);
            uiScaleField.Content = NewSelect("UiScaleSelect", "Масштаб интерфейса", SettingsViewModel.UiScales, "SelectedUiScale", 240, nameScope, serviceProvider);
            pageBody.Children.Add(uiScaleField);

            // Плотность
            var densityField = NewField("Плотность", "Размер кнопок и полей: компактная помещает больше, просторная удобнее для сенсорного экрана.", serviceProvider);
            densityField.Content = NewSelect("DensitySelect", "Плотность", SettingsViewModel.Densities, "SelectedDensity", 240, nameScope, serviceProvider);
            pageBody.Children.Add(densityField);

            // Скругления
            var cornerField = NewField("Скругления", "Форма углов карточек, кнопок и полей.", serviceProvider);
            cornerField.Content = NewSelect("CornerSelect", "Скругления", SettingsViewModel.Corners, "SelectedCorner", 240, nameScope, serviceProvider);
            pageBody.Children.Add(cornerField);

            // Шрифт заголовков
            var headingFontField = NewField("Шрифт заголовков", "Встроенный шрифт темы одинаков на Windows и Linux; системный — шрифт вашей ОС.", serviceProvider);
            headingFontField.Content = NewSelect("HeadingFontSelect", "Шрифт заголовков", SettingsViewModel.HeadingFonts, "SelectedHeadingFont", 240, nameScope, serviceProvider);
            pageBody.Children.Add(headingFontField);

            // Меню разделов
            var navStyleField = NewField("Меню разделов", "Слева — узкая панель со значками; сверху — строка разделов над страницей, больше места по ширине.", serviceProvider);
            navStyleField.Content = NewSelect("NavStyleSelect", "Меню разделов", SettingsViewModel.NavStyles, "SelectedNavStyle", 240, nameScope, serviceProvider);
            pageBody.Children.Add(navStyleField);

            // A plain section heading splits the sound options from the visual ones above; it is a
            // TextBlock, not a field.
            var soundSection = new TextBlock { Classes = { "ft-settings-section" } };
            Localize(soundSection, TextBlock.TextProperty, "Звук", serviceProvider);
            pageBody.Children.Add(soundSection);

            // Звуки лаунчера
            var soundField = NewField("Звуки лаунчера", null, serviceProvider);
            BindTo(soundField, FtSettingsField.DescriptionProperty, "SoundsDescription");
            var soundEnabledCheck = Register(new CheckBox
            {
                Name = "SoundEnabledCheck",
                HorizontalAlignment = HorizontalAlignment.Right
            }, nameScope);
            // CanUseSounds controls whether the check box is enabled, while IsSoundsEnabled below
            // drives its checked state.
            BindTo(soundEnabledCheck, InputElement.IsEnabledProperty, "CanUseSounds");
            Localize(soundEnabledCheck, AutomationProperties.NameProperty, "Звуки лаунчера", serviceProvider);
            BindTo(soundEnabledCheck, ToggleButton.IsCheckedProperty, "IsSoundsEnabled");
            soundField.Content = soundEnabledCheck;
            pageBody.Children.Add(soundField);

            // Громкость
            var volumeField = NewField("Громкость", null, serviceProvider);
            // Volume and the quiet-in-game option bind their visibility to IsSoundsEnabled, the
            // same property as the check box, so both rows follow that setting.
            BindTo(volumeField, Visual.IsVisibleProperty, "IsSoundsEnabled");
            var volumePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The volume select uses a narrower minimum width of 120 instead of 240, leaving room
            // for the test button in the same row.
            volumePanel.Children.Add(NewSelect("SoundVolumeSelect", "Громкость", SettingsViewModel.SoundVolumeTexts, "SelectedSoundVolume", 120, nameScope, serviceProvider));
            var testSoundButton = Register(new Button
            {
                Name = "TestSoundButton",
                Classes = { "ft-button", "ft-secondary", "ft-size-sm" }
            }, nameScope);
            Localize(testSoundButton, ContentControl.ContentProperty, "Проверить звук", serviceProvider);
            BindTo(testSoundButton, Button.CommandProperty, "TestSoundCommand");
            volumePanel.Children.Add(testSoundButton);
            volumeField.Content = volumePanel;
            pageBody.Children.Add(volumeField);

            // Не беспокоить в игре
            var quietField = NewField("Не беспокоить в игре", "Пока игра запущена, звучит только начало игры.", serviceProvider);
            BindTo(quietField, Visual.IsVisibleProperty, "IsSoundsEnabled");
            var soundQuietCheck = Register(new CheckBox
            {
                Name = "SoundQuietCheck",
                HorizontalAlignment = HorizontalAlignment.Right
            }, nameScope);
            Localize(soundQuietCheck, AutomationProperties.NameProperty, "Не беспокоить в игре", serviceProvider);
            BindTo(soundQuietCheck, ToggleButton.IsCheckedProperty, "IsSoundsQuietInGame");
            quietField.Content = soundQuietCheck;
            pageBody.Children.Add(quietField);

            // Свои темы
            var customThemeField = NewField("Свои темы", "Файл темы — только цвета, форма и шрифт из списка; ссылки, картинки и шрифты из файла не читаются. Плохо читаемый текст исправляется.", serviceProvider);
            // CustomThemeStatus fills the effect line, so import, export and removal results can
            // be shown under the field.
            BindTo(customThemeField, FtSettingsField.EffectTextProperty, "CustomThemeStatus");
            // A WrapPanel lets the three buttons move to a new line when the row is narrow; the
            // right and bottom margins keep the gaps between wrapped rows.
            var themeButtons = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var importThemeButton = Register(new Button
            {
                Name = "ImportThemeButton",
                Classes = { "ft-button", "ft-secondary", "ft-size-sm" },
                Margin = new Thickness(0, 0, 8, 6)
            }, nameScope);
            Localize(importThemeButton, ContentControl.ContentProperty, "Импорт темы…", serviceProvider);
            BindTo(importThemeButton, Button.CommandProperty, "ImportThemeCommand");
            themeButtons.Children.Add(importThemeButton);
            var exportThemeButton = Register(new Button
            {
                Name = "ExportThemeButton",
                Classes = { "ft-button", "ft-secondary", "ft-size-sm" },
                Margin = new Thickness(0, 0, 8, 6)
            }, nameScope);
            Localize(exportThemeButton, ContentControl.ContentProperty, "Экспорт оформления…", serviceProvider);
            BindTo(exportThemeButton, Button.CommandProperty, "ExportThemeCommand");
            themeButtons.Children.Add(exportThemeButton);
            var removeThemeButton = Register(new Button
            {
                Name = "RemoveThemeButton",
                Classes = { "ft-button", "ft-ghost", "ft-size-sm" },
                Margin = new Thickness(0, 0, 0, 6)
            }, nameScope);
            // The remove button is shown only while HasCustomTheme is true; import and export are
            // always visible.
            BindTo(removeThemeButton, Visual.IsVisibleProperty, "HasCustomTheme");
            Localize(removeThemeButton, ContentControl.ContentProperty, "Убрать свою тему", serviceProvider);
            BindTo(removeThemeButton, Button.CommandProperty, "RemoveCustomThemeCommand");
            themeButtons.Children.Add(removeThemeButton);
            customThemeField.Content = themeButtons;
            pageBody.Children.Add(customThemeField);

            // Предпросмотр
            var appearancePreview = Register(new Border
            {
                Name = "AppearancePreview",
                Classes = { "ft-card" },
                Padding = new Thickness(18),
                Margin = new Thickness(0, 8, 0, 0)
            }, nameScope);
            // The preview card is registered under the name AppearancePreview and holds sample
            // text, buttons, a badge and an input styled by the current theme classes.
            var previewStack = new StackPanel { Spacing = 12 };
            appearancePreview.Child = previewStack;

            var caption = new TextBlock { Classes = { "ft-caption" } };
            // Foreground follows the "Ft.Brush.Text.Secondary" resource through an observable, so
            // it updates when the resource value changes, for example after a theme switch.
            caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Ft.Brush.Text.Secondary"));
            Localize(caption, TextBlock.TextProperty, "Предпросмотр", serviceProvider);
            previewStack.Children.Add(caption);

            var previewTitle = new TextBlock { Classes = { "ft-h2" } };
            Localize(previewTitle, TextBlock.TextProperty, "Заголовок страницы", serviceProvider);
            previewStack.Children.Add(previewTitle);

            var previewBody = new TextBlock
            {
                Classes = { "ft-body-medium" },
                TextWrapping = TextWrapping.Wrap
            };
            Localize(previewBody, TextBlock.TextProperty, "Так выглядят текст, кнопки, поле ввода и значки с выбранными цветом, плотностью и скруглениями.", serviceProvider);
            previewStack.Children.Add(previewBody);

            var previewButtons = new WrapPanel { Orientation = Orientation.Horizontal };
            var playButton = new Button
            {
                Classes = { "ft-button", "ft-primary" },
                Margin = new Thickness(0, 0, 8, 8)
            };
            Localize(playButton, ContentControl.ContentProperty, "Играть", serviceProvider);
            // Preview buttons are turned off for hit testing and focus so that clicks and keyboard
            // focus pass them by; they only show the style.
            playButton.IsHitTestVisible = false;
            playButton.Focusable = false;
            previewButtons.Children.Add(playButton);
            var openButton = new Button
            {
                Classes = { "ft-button", "ft-secondary" },
                Margin = new Thickness(0, 0, 8, 8)
            };
            Localize(openButton, ContentControl.ContentProperty, "Открыть сборку", serviceProvider);
            openButton.IsHitTestVisible = false;
            openButton.Focusable = false;
            previewButtons.Children.Add(openButton);
            var badge = new Border
            {
                Classes = { "ft-badge", "ft-badge-success" },
                Margin = new Thickness(0, 0, 8, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            var badgeText = new TextBlock();
            badge.Child = badgeText;
            Localize(badgeText, TextBlock.TextProperty, "Готова к запуску", serviceProvider);
            previewButtons.Children.Add(badge);
            previewStack.Children.Add(previewButtons);

            // The preview input is read-only and cannot take focus, so its localized sample text
            // cannot be edited.
            var previewInput = new TextBox
            {
                Classes = { "ft-input" },
                MaxWidth = 360,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsReadOnly = true,
                Focusable = false
            };
            Localize(previewInput, TextBox.TextProperty, "Поле ввода", serviceProvider);
            previewStack.Children.Add(previewInput);

            // The preview is added last, so it sits below all the settings it reflects.
            pageBody.Children.Add(appearancePreview);

            return root;
        }

        /// <summary>
        /// Creates a settings field with a localized title; when description is null,
        /// DescriptionProperty is left unset so the caller can bind it instead.
        /// </summary>
        private static FtSettingsField NewField(string title, string? description, IServiceProvider serviceProvider)
        {
            var field = new FtSettingsField();
            Localize(field, FtSettingsField.TitleProperty, title, serviceProvider);
            if (description != null)
                Localize(field, FtSettingsField.DescriptionProperty, description, serviceProvider);
            return field;
        }

        /// <summary>
        /// Builds a named, localized combo box filled from items, with SelectedIndex bound to
        /// selectedIndexPath and registered in the name scope when one exists.
        /// </summary>
        private static ComboBox NewSelect(string name, string automationName, IEnumerable items, string selectedIndexPath, double minWidth, INameScope? nameScope, IServiceProvider serviceProvider)
        {
            var select = Register(new ComboBox
            {
                Name = name,
                Classes = { "ft-select" },
                MinWidth = minWidth
            }, nameScope);
            Localize(select, AutomationProperties.NameProperty, automationName, serviceProvider);
            // ItemsSource is set before the SelectedIndex binding, so the bound index already has
            // the list to point into.
            select.ItemsSource = items;
            BindTo(select, SelectingItemsControl.SelectedIndexProperty, selectedIndexPath);
            return select;
        }

        /// <summary>
        /// Registers a control under its Name in the optional scope and returns the same instance,
        /// so it can wrap an object initializer inline.
        /// </summary>
        private static T Register<T>(T control, INameScope? nameScope) where T : StyledElement
        {
            // The Name is read with the null-forgiving operator, so every control passed here must
            // have Name set in its initializer, as all callers in this page do.
            nameScope?.Register(control.Name!, control);
            return control;
        }

        /// <summary>
        /// Runs the source text through TExtension and applies the result in whatever form it comes
        /// back: a binding, an observable or a plain value.
        /// </summary>
        private static void Localize(AvaloniaObject target, AvaloniaProperty property, string text, IServiceProvider serviceProvider)
        {
            var value = new TExtension(text).ProvideValue(serviceProvider);
            // The binding case is checked before the observable case, and any other result, null
            // included, is written with SetValue as a fixed value.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else if (value is IObservable<object?> observable)
                target.Bind(property, observable);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Binds the property to a path on the inherited data context with the property's default
        /// binding mode; a wrong path is not caught at build time.
        /// </summary>
        private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            target.Bind(property, new Binding(path));
        }
    }
}
