/*
 * Builds the privacy and support settings page in code as a scroll viewer around one vertical
 * stack: a privacy note, a log-sharing section with a service picker and a masked token field, and
 * a support section with a contact row, a save-report button, a consent card and a status line.
 * Controls have no explicit source on their bindings, so they resolve against whatever data
 * context the page inherits where it is hosted. Named controls go into a name scope owned by the
 * page, and every caption passes through Localize, which either binds or sets the property
 * depending on what the localization extension returns.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

// Main / Settings
public partial class SettingsView : UserControl
{
    private Control? renderedContent;

    private static Control BuildPrivacyAndSupportPage(IServiceProvider serviceProvider)
    {
        // One scope for the whole page, filled by Register below; attaching it to the scroll
        // viewer lets named controls be found by name from the page root.
        var nameScope = new NameScope();

        var body = new StackPanel();
        body.Classes.Add("ft-settings-body");

        var page = new ScrollViewer { Content = body };
        page.Classes.Add("ft-settings-page");
        NameScope.SetNameScope(page, nameScope);

        // The Russian strings passed here and throughout serve as lookup keys for Localize, not as
        // final text.
        body.Children.Add(CreateLocalizedText("ft-h3", "Конфиденциальность и диагностика", serviceProvider));

        var privacyHelp = CreateLocalizedText("ft-settings-help", "Эта версия лаунчера не отправляет телеметрию и отчёты о сбоях. Логи уходят во внешний сервис только по кнопке в консоли игры, отчёт для поддержки — только сохраняется на компьютере.", serviceProvider);
        privacyHelp.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(privacyHelp);

        // Unlike the other captions, this text is read once from SettingsCatalog.NextOperationText
        // and not routed through Localize, so it keeps whatever value it had when the page was
        // built.
        var nextOperation = new TextBlock
        {
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(0, 2, 0, 0),
            Text = SettingsCatalog.NextOperationText
        };
        nextOperation.Classes.Add("ft-settings-help");
        body.Children.Add(nextOperation);

        body.Children.Add(CreateLocalizedText("ft-settings-section", "Логи игры", serviceProvider));

        var pasteServiceBox = Register(new ComboBox { MinWidth = 200 }, "PasteServiceBox", nameScope);
        Localize(pasteServiceBox, AutomationProperties.NameProperty, "Куда отправлять логи", serviceProvider);
        // Items come from the static SettingsViewModel.PasteServices list, while the selection is
        // bound by index, so the view-model index must stay within that list's bounds.
        pasteServiceBox.ItemsSource = SettingsViewModel.PasteServices;
        pasteServiceBox.Bind(ComboBox.SelectedIndexProperty, new Binding("SelectedPasteServiceIndex"));

        var pasteServiceField = new FtSettingsField { Content = pasteServiceBox };
        Localize(pasteServiceField, FtSettingsField.TitleProperty, "Куда отправлять логи из консоли", serviceProvider);
        body.Children.Add(pasteServiceField);

        var pasteTokenBox = Register(new TextBox(), "PasteTokenBox", nameScope);
        pasteTokenBox.Classes.Add("ft-input");
        // Masks the stored token on screen while the Text binding still carries the real value
        // both ways.
        pasteTokenBox.PasswordChar = '●';
        Localize(pasteTokenBox, AutomationProperties.NameProperty, "Токен сервиса логов", serviceProvider);
        pasteTokenBox.Bind(TextBox.PlaceholderTextProperty, new Binding("PasteTokenPlaceholder"));
        pasteTokenBox.Bind(TextBox.TextProperty, new Binding("PasteApiToken"));

        var clearPasteTokenButton = Register(CreateButton("ft-secondary"), "ClearPasteTokenButton", nameScope);
        // The text box stays in column 0, which takes the remaining width, and the delete button
        // sits in the auto-sized column 1.
        Grid.SetColumn(clearPasteTokenButton, 1);
        Localize(clearPasteTokenButton, ContentControl.ContentProperty, "Удалить", serviceProvider);
        Localize(clearPasteTokenButton, AutomationProperties.NameProperty, "Удалить токен сервиса логов", serviceProvider);
        // The delete button is shown only while the view model reports a stored token, so an empty
        // token field shows no button.
        clearPasteTokenButton.Bind(Visual.IsVisibleProperty, new Binding("HasPasteApiToken"));
        clearPasteTokenButton.Bind(Button.CommandProperty, new Binding("ClearSecretCommand"));
        // The command receives the secret's name as its parameter, matching the property the token
        // box binds to.
        clearPasteTokenButton.CommandParameter = "PasteApiToken";

        var pasteTokenGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        pasteTokenGrid.Children.Add(pasteTokenBox);
        pasteTokenGrid.Children.Add(clearPasteTokenButton);

        var pasteTokenField = new FtSettingsField { IsStacked = true, Content = pasteTokenGrid };
        Localize(pasteTokenField, FtSettingsField.TitleProperty, "Токен сервиса логов", serviceProvider);
        Localize(pasteTokenField, FtSettingsField.DescriptionProperty, "Если сервис его требует. Хранится в зашифрованном хранилище.", serviceProvider);
        body.Children.Add(pasteTokenField);

        body.Children.Add(CreateLocalizedText("ft-settings-section", "Поддержка", serviceProvider));

        var support = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(support);

        support.Children.Add(CreateLocalizedText("ft-settings-help", "Забыли пароль — кнопка «Забыли пароль?» на экране входа. По остальным вопросам пишите в поддержку: укажите логин, время, сервер и текст ошибки.", serviceProvider));

        var supportEmailText = Register(new SelectableTextBlock(), "SupportEmailText", nameScope);
        supportEmailText.Classes.Add("ft-body");
        supportEmailText.VerticalAlignment = VerticalAlignment.Center;
        supportEmailText.Bind(TextBlock.TextProperty, new Binding("SupportEmail"));

        var writeSupportButton = Register(CreateButton("ft-secondary"), "WriteSupportButton", nameScope);
        Localize(writeSupportButton, ContentControl.ContentProperty, "Написать", serviceProvider);
        Localize(writeSupportButton, AutomationProperties.NameProperty, "Написать в поддержку", serviceProvider);
        writeSupportButton.Bind(Button.CommandProperty, new Binding("WriteSupportCommand"));

        var contactRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        contactRow.Children.Add(supportEmailText);
        contactRow.Children.Add(writeSupportButton);
        support.Children.Add(contactRow);

        var supportReportButton = Register(CreateButton("ft-secondary"), "SupportReportButton", nameScope);
        supportReportButton.HorizontalAlignment = HorizontalAlignment.Left;
        Localize(supportReportButton, ContentControl.ContentProperty, "Сохранить отчёт для поддержки…", serviceProvider);
        supportReportButton.Bind(Button.CommandProperty, new Binding("SaveSupportReportCommand"));
        // The leading "!" negates the flag, so this button and the consent card below are never
        // visible together: pressing save shows the card, and confirm or cancel are expected to
        // clear the flag and bring the button back.
        supportReportButton.Bind(Visual.IsVisibleProperty, new Binding("!IsSupportConsentVisible"));
        support.Children.Add(supportReportButton);

        var supportConsentText = Register(new TextBlock(), "SupportConsentText", nameScope);
        supportConsentText.Classes.Add("ft-body-small");
        supportConsentText.TextWrapping = TextWrapping.Wrap;
        supportConsentText.Bind(TextBlock.TextProperty, new Binding("SupportConsentText"));

        var supportReportConfirmButton = Register(CreateButton("ft-primary"), "SupportReportConfirmButton", nameScope);
        Localize(supportReportConfirmButton, ContentControl.ContentProperty, "Сохранить отчёт", serviceProvider);
        supportReportConfirmButton.Bind(Button.CommandProperty, new Binding("ConfirmSupportReportCommand"));

        // The cancel button gets no name, so it cannot be looked up through the page's name scope.
        var supportReportCancelButton = CreateButton("ft-secondary");
        Localize(supportReportCancelButton, ContentControl.ContentProperty, "Отмена", serviceProvider);
        supportReportCancelButton.Bind(Button.CommandProperty, new Binding("CancelSupportReportCommand"));

        var consentButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        consentButtons.Children.Add(supportReportConfirmButton);
        consentButtons.Children.Add(supportReportCancelButton);

        var consentPanel = new StackPanel { Spacing = 10 };
        consentPanel.Children.Add(supportConsentText);
        consentPanel.Children.Add(consentButtons);

        var consentCard = new Border { Child = consentPanel };
        consentCard.Classes.Add("ft-card");
        consentCard.Bind(Visual.IsVisibleProperty, new Binding("IsSupportConsentVisible"));
        support.Children.Add(consentCard);

        var supportStatusText = Register(new TextBlock(), "SupportStatusText", nameScope);
        supportStatusText.Classes.Add("ft-settings-help");
        supportStatusText.Bind(TextBlock.TextProperty, new Binding("SupportStatusText"));
        // The status line hides itself while the text is null or empty, so no blank gap remains in
        // the support stack.
        supportStatusText.Bind(Visual.IsVisibleProperty, new Binding("SupportStatusText") { Converter = StringConverters.IsNotNullOrEmpty });
        support.Children.Add(supportStatusText);

        return page;
    }

    /// <summary>
    /// Creates a text block with one style class and a localized Text property for the given key.
    /// </summary>
    private static TextBlock CreateLocalizedText(string styleClass, string key, IServiceProvider serviceProvider)
    {
        var text = new TextBlock();
        text.Classes.Add(styleClass);
        Localize(text, TextBlock.TextProperty, key, serviceProvider);
        return text;
    }

    /// <summary>
    /// Every button gets the base, size and chosen variant classes, so callers pick only
    /// "ft-primary" or "ft-secondary".
    /// </summary>
    private static Button CreateButton(string variant)
    {
        var button = new Button();
        button.Classes.Add("ft-button");
        button.Classes.Add(variant);
        button.Classes.Add("ft-size-sm");
        return button;
    }

    /// <summary>
    /// Sets the control's Name and registers it under the same name in the given scope, then
    /// returns the control so creation and registration fit in one expression.
    /// </summary>
    private static T Register<T>(T control, string name, INameScope nameScope) where T : Control
    {
        control.Name = name;
        nameScope.Register(name, control);
        return control;
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The extension's result decides the path: a BindingBase is attached as a binding so the
        // property follows it, and any other value is written once as a fixed value.
        var value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
