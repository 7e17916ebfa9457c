/*
 * Sets up the settings view: it loads the XAML, registers the shared row template, and maps each
 * category-list index to a page builder. Each builder runs every time the selection changes.
 * PageServices is a minimal service provider that lets code-built pages evaluate XAML markup
 * extensions (StaticResource and TExtension), with the view as the only parent for resource
 * lookup. BuildUpdatesPage builds the updates page as a tree of controls bound by path to the
 * DataContext it inherits. ApplyLocalized binds or sets each translated text.
 */
using System;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace SyneNix.App.Views.Custom.Main;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // This must run before any page is built. BuildUpdatesPage resolves this key through
        // StaticResource, and the first page is built two lines below.
        Resources["ValueRowTemplate"] = CreateSettingValueRowTemplate();
        var services = new PageServices(this);
        // The category list's order: each shows its builder's page.
        Func<Control>[] pages =
        [
            BuildGeneralPage,
            () => (Control)PageBuilders.BuildAppearancePage(services),
            () => BuildAccountAndFriendsPage(services),
            BuildGameAndJavaPage,
            BuildDownloadsPage,
            () => BuildUpdatesPage(services),
            () => BuildPrivacyAndSupportPage(services),
            () => (Control)PageBuilders.BuildAdvancedPage(services),
        ];
        // SelectedIndex is -1 when nothing is selected; Math.Max turns that into the first page.
        // Selecting index 5 calls BuildUpdatesPage(services) and builds a new control; pages are
        // never reused.
        CategoryList.SelectionChanged += (_, _) => PageHost.Content = renderedContent = pages[Math.Max(0, CategoryList.SelectedIndex)]();
        PageHost.Content = renderedContent = pages[0]();
    }

    /// <summary>What the page builders ask of XAML's service provider: the view, where <c>StaticResource</c> finds the shared template.</summary>
    private sealed class PageServices(SettingsView view) : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// The view is the only parent, so static resource lookups start from the view's own
        /// Resources.
        /// </summary>
        public IEnumerable<object> Parents => [view];

        /// <summary>
        /// Only the parent-stack service is answered. Every other type, INameScope included, gets
        /// null.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IAvaloniaXamlIlParentStackProvider) ? this : null;
    }

    private static Control BuildUpdatesPage(IServiceProvider serviceProvider)
    {
        // With PageServices this is null, so each Register call below is skipped, and only the
        // Name on each control is set.
        var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

        var scrollViewer = new ScrollViewer();
        scrollViewer.Classes.Add("ft-settings-page");

        var body = new StackPanel { Spacing = 10 };
        body.Classes.Add("ft-settings-body");
        scrollViewer.Content = body;

        var header = new TextBlock();
        header.Classes.Add("ft-h3");
        ApplyLocalized(header, TextBlock.TextProperty, "Обновления", serviceProvider);
        body.Children.Add(header);

        var statusText = new TextBlock { Name = "UpdateStatusText" };
        nameScope?.Register("UpdateStatusText", statusText);
        statusText.Classes.Add("ft-settings-help");
        statusText.Bind(TextBlock.TextProperty, new Binding("UpdateStatus"));
        body.Children.Add(statusText);

        var progressBar = new ProgressBar
        {
            Name = "UpdateProgressBar",
            Minimum = 0,
            Maximum = 100
        };
        nameScope?.Register("UpdateProgressBar", progressBar);
        progressBar.Bind(RangeBase.ValueProperty, new Binding("UpdateProgress"));
        // The bar spans 0–100 and is shown only while IsUpdateBusy is true.
        progressBar.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateBusy"));
        body.Children.Add(progressBar);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        body.Children.Add(buttons);

        var checkButton = new Button { Name = "CheckUpdatesButton" };
        nameScope?.Register("CheckUpdatesButton", checkButton);
        checkButton.Classes.Add("ft-button");
        checkButton.Classes.Add("ft-secondary");
        checkButton.Classes.Add("ft-size-sm");
        ApplyLocalized(checkButton, ContentControl.ContentProperty, "Проверить обновления", serviceProvider);
        checkButton.Bind(Button.CommandProperty, new Binding("CheckUpdatesCommand"));
        // The "!" path binds the negation, so both buttons are disabled while an update is busy.
        checkButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsUpdateBusy"));
        buttons.Children.Add(checkButton);

        var installButton = new Button { Name = "InstallUpdateButton" };
        nameScope?.Register("InstallUpdateButton", installButton);
        installButton.Classes.Add("ft-button");
        installButton.Classes.Add("ft-primary");
        installButton.Classes.Add("ft-size-sm");
        ApplyLocalized(installButton, ContentControl.ContentProperty, "Обновить и перезапустить", serviceProvider);
        ApplyLocalized(installButton, AutomationProperties.NameProperty, "Обновить лаунчер и перезапустить", serviceProvider);
        installButton.Bind(Button.CommandProperty, new Binding("InstallUpdateCommand"));
        // The install button appears only once IsUpdateReady is true, and it is also disabled
        // while busy.
        installButton.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateReady"));
        installButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsUpdateBusy"));
        buttons.Children.Add(installButton);

        var channelHeader = new TextBlock();
        channelHeader.Classes.Add("ft-settings-section");
        ApplyLocalized(channelHeader, TextBlock.TextProperty, "Канал", serviceProvider);
        body.Children.Add(channelHeader);

        var channelHelp = new TextBlock();
        channelHelp.Classes.Add("ft-settings-help");
        ApplyLocalized(channelHelp, TextBlock.TextProperty, "Обновления подписаны ключом CalbeTia и проверяются перед установкой. Лаунчер спрашивает, прежде чем обновиться.", serviceProvider);
        body.Children.Add(channelHelp);

        var betaCheck = new CheckBox { Name = "BetaChannelCheck" };
        nameScope?.Register("BetaChannelCheck", betaCheck);
        betaCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("UseBetaChannel"));
        ApplyLocalized(betaCheck, ContentControl.ContentProperty, "Получать бета-версии (раньше, но возможны ошибки)", serviceProvider);
        body.Children.Add(betaCheck);

        var detailsList = new ItemsControl();
        detailsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("UpdateDetails"));
        // The template is resolved through the service provider from the view's Resources. Because
        // of the "as" cast, ItemTemplate becomes null if the resource is not an IDataTemplate.
        detailsList.ItemTemplate = new StaticResourceExtension("ValueRowTemplate").ProvideValue(serviceProvider) as IDataTemplate;
        body.Children.Add(detailsList);

        return scrollViewer;
    }

    private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // TExtension resolves the key. A BindingBase result is bound so the target follows it; any
        // other value is set once as a plain value.
        var value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
