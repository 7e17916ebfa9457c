/*
 * Builds the account-and-friends settings page in code: a scrolling page with a header, a help
 * line and two setting rows, each ending in a right-aligned checkbox. Every visible title,
 * description and accessible name goes through SetLocalized, which resolves a localization key and
 * either binds or sets the result. The checkboxes bind to properties of the data context the page
 * inherits, so the page keeps no state of its own.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using SyneNix.App.Controls.Settings;
using SyneNix.App.Localization;

namespace SyneNix.App.Views.Custom.Main;

/// <summary>Общие настройки (аккаунт, статусы друзей).</summary>
public partial class SettingsView : UserControl
{
    private static Control BuildAccountAndFriendsPage(IServiceProvider serviceProvider)
    {
        // Controls created in code are not registered by name on their own, so this scope is
        // attached to the page and both checkboxes are registered in it to make them findable by
        // name from the page.
        var nameScope = new NameScope();

        var page = new ScrollViewer();
        NameScope.SetNameScope(page, nameScope);
        page.Classes.Add("ft-settings-page");

        var body = new StackPanel();
        body.Classes.Add("ft-settings-body");
        page.Content = body;

        var header = new TextBlock();
        header.Classes.Add("ft-h3");
        SetLocalized(header, TextBlock.TextProperty, "Аккаунт и друзья", serviceProvider);
        body.Children.Add(header);

        var help = new TextBlock();
        help.Classes.Add("ft-settings-help");
        help.Margin = new Thickness(0, 4, 0, 0);
        SetLocalized(help, TextBlock.TextProperty, "Сменить аккаунт или выйти можно в меню профиля внизу боковой панели.", serviceProvider);
        body.Children.Add(help);

        var presenceField = new FtSettingsField();
        SetLocalized(presenceField, FtSettingsField.TitleProperty, "Статусы друзей в реальном времени", serviceProvider);
        SetLocalized(presenceField, FtSettingsField.DescriptionProperty, "Лаунчер держит соединение с сервером статусов: друзья видят, что вы в сети, а вы — их статусы без обновления страницы.", serviceProvider);
        // The same effect text also feeds the checkbox tooltip below, so both always show one
        // value.
        presenceField.Bind(FtSettingsField.EffectTextProperty, new Binding("FriendPresenceEffectText"));

        var presenceCheck = new CheckBox
        {
            Name = "FriendPresenceCheck",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        nameScope.Register("FriendPresenceCheck", presenceCheck);
        // Whether the checkbox can be clicked comes from CanChangeFriendPresence, kept apart from
        // its checked value, FriendPresenceEnabled.
        presenceCheck.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeFriendPresence"));
        SetLocalized(presenceCheck, AutomationProperties.NameProperty, "Статусы друзей в реальном времени", serviceProvider);
        presenceCheck.Bind(ToolTip.TipProperty, new Binding("FriendPresenceEffectText"));
        presenceCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("FriendPresenceEnabled"));
        presenceField.Content = presenceCheck;
        body.Children.Add(presenceField);

        var shareServerField = new FtSettingsField();
        SetLocalized(shareServerField, FtSettingsField.TitleProperty, "Показывать друзьям сервер", serviceProvider);
        SetLocalized(shareServerField, FtSettingsField.DescriptionProperty, "Друзья увидят, на каком сервере CalbeTia вы играете. Выключено — видно только «в сети» или «играет».", serviceProvider);

        var shareServerCheck = new CheckBox
        {
            Name = "ShareServerCheck",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        nameScope.Register("ShareServerCheck", shareServerCheck);
        // This checkbox is enabled only while presence is on; turning presence off greys it out
        // but leaves ShareServerWithFriends unchanged.
        shareServerCheck.Bind(InputElement.IsEnabledProperty, new Binding("FriendPresenceEnabled"));
        SetLocalized(shareServerCheck, AutomationProperties.NameProperty, "Показывать друзьям сервер", serviceProvider);
        shareServerCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("ShareServerWithFriends"));
        shareServerField.Content = shareServerCheck;
        body.Children.Add(shareServerField);

        return page;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // A binding from the extension is bound, so the property follows it; any other value is
        // stored once.
        object value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
