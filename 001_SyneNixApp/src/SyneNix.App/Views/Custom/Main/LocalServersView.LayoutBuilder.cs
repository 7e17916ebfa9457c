/*
 * Builds the whole local-servers page in code rather than markup, and wires each control to
 * view-model properties by binding path, so the page works against whatever DataContext it is
 * given. The root grid puts a message header across the top, a fixed-width left column with the
 * creation wizard and the server list, and a right column with the selected server's details,
 * console, invitations and backups. Fixed texts go through SetLocalized, except the address
 * pattern, which is handed to LocFormat.Instance. Theme brushes go through BindResource. Controls
 * that other code looks up by name are registered in one NameScope, which is attached to the view
 * and completed only after every registration.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SyneNix.App.Controls.Layout;
using SyneNix.App.Localization;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class LocalServersView : UserControl
{
    /// <summary>
    /// Creates the entire visual tree once and assigns it to Content. The serviceProvider is used
    /// only for localization lookups and is passed on to the panel and item factory methods.
    /// </summary>
    private void BuildLayout(IServiceProvider serviceProvider)
    {
        // Collects every named control built below. It is attached to the view only at the end,
        // after all Register calls have run.
        var nameScope = new NameScope();

        // Columns 340,16,* give a 340-pixel list column, a 16-pixel gap and a details column that
        // takes the rest. Row 0 sizes to the header and row 1 gets all remaining height. For a
        // view 1000 pixels wide, the margins leave 952 pixels, so the details column gets 952 -
        // 340 - 16 = 596 pixels.
        var root = new Grid
        {
            Margin = new Thickness(24, 24, 24, 24),
            ColumnDefinitions = new ColumnDefinitions("340,16,*"),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        Content = root;

        // Header with error and status messages
        var header = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 12) };
        // Spanning all three columns lets a long error or status message wrap across the full
        // width instead of inside the 340-pixel list column.
        Grid.SetColumnSpan(header, 3);
        root.Children.Add(header);

        var errorBanner = new Border();
        errorBanner.Classes.Add("ft-error-banner");
        // IsNotNullOrEmpty hides the banner for both a null and an empty ErrorMessage, so clearing
        // the message with an empty string also hides it.
        errorBanner.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(errorBanner);

        var errorText = new TextBlock { Name = "LocalServerErrorText" };
        // The Name and the registered key are kept identical so that a lookup by name in this
        // view's scope finds the same control.
        nameScope.Register("LocalServerErrorText", errorText);
        errorText.Classes.Add("ft-body-small");
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorText.TextWrapping = TextWrapping.Wrap;
        errorBanner.Child = errorText;

        var statusText = new TextBlock { Name = "LocalServerStatusText" };
        nameScope.Register("LocalServerStatusText", statusText);
        statusText.Classes.Add("ft-body-small");
        statusText.TextWrapping = TextWrapping.Wrap;
        // Bound through the resource observable, so the success colour follows later resource
        // changes, such as a theme switch, instead of being fixed at build time.
        BindResource(statusText, TextBlock.ForegroundProperty, "Ft.Brush.Text.Success");
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // Same rule as the error banner: the status line takes no space while StatusMessage is
        // null or empty.
        statusText.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        header.Children.Add(statusText);

        // Left column: wizard and server list
        var listScroll = new ScrollViewer();
        ScrollMemory.SetKey(listScroll, "local-servers");
        Grid.SetRow(listScroll, 1);
        // With horizontal scrolling disabled, the content is measured against the 340-pixel column
        // width, which lets the wrapped hints and cards fit instead of growing sideways.
        listScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        root.Children.Add(listScroll);

        var listStack = new StackPanel { Spacing = 12 };
        listScroll.Content = listStack;

        var openWizardButton = new Button { Name = "OpenServerWizardButton" };
        nameScope.Register("OpenServerWizardButton", openWizardButton);
        openWizardButton.Classes.AddRange(new[] { "ft-button", "ft-primary", "ft-size-sm" });
        openWizardButton.HorizontalAlignment = HorizontalAlignment.Left;
        // SetLocalized treats this text as the lookup key, and the wizard title below reuses the
        // same key.
        SetLocalized(openWizardButton, ContentControl.ContentProperty, "Новый сервер", serviceProvider);
        openWizardButton.Bind(Button.CommandProperty, new Binding("BeginCreateCommand"));
        // The leading ! is Avalonia's binding negation, so this button and the wizard card below
        // are shown in opposite states of IsCreateMode and never both at once.
        openWizardButton.Bind(Visual.IsVisibleProperty, new Binding("!IsCreateMode"));
        listStack.Children.Add(openWizardButton);

        var wizardCard = new Border();
        wizardCard.Classes.Add("ft-card");
        wizardCard.MaxWidth = 720;
        wizardCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        wizardCard.Bind(Visual.IsVisibleProperty, new Binding("IsCreateMode"));
        listStack.Children.Add(wizardCard);

        var wizardStack = new StackPanel { Spacing = 12 };
        wizardCard.Child = wizardStack;

        var wizardHeader = new StackPanel { Spacing = 2 };
        wizardStack.Children.Add(wizardHeader);

        var wizardTitle = new TextBlock();
        wizardTitle.Classes.Add("ft-h4");
        SetLocalized(wizardTitle, TextBlock.TextProperty, "Новый сервер", serviceProvider);
        wizardHeader.Children.Add(wizardTitle);

        var wizardStep = new TextBlock { Name = "ServerWizardStep" };
        nameScope.Register("ServerWizardStep", wizardStep);
        wizardStep.Classes.Add("ft-caption");
        BindResource(wizardStep, TextBlock.ForegroundProperty, "Ft.Brush.Text.Secondary");
        // WizardStepText comes entirely from the view model; the view keeps no step counter of its
        // own.
        wizardStep.Bind(TextBlock.TextProperty, new Binding("WizardStepText"));
        wizardHeader.Children.Add(wizardStep);

        // Step: name and port
        var nameStep = new StackPanel { Spacing = 8 };
        // Each of the four step panels is bound to its own flag (IsNameStep, IsVersionStep,
        // IsAccessStep, IsConfirmStep). The view does not tie these flags together, so which
        // panels show is decided wholly by the view model.
        nameStep.Bind(Visual.IsVisibleProperty, new Binding("IsNameStep"));
        wizardStack.Children.Add(nameStep);

        var nameHint = new TextBlock();
        nameHint.Classes.Add("ft-caption");
        nameHint.TextWrapping = TextWrapping.Wrap;
        SetLocalized(nameHint, TextBlock.TextProperty, "Официальный сервер Minecraft на этом компьютере. Название видят только вы и приглашённые друзья.", serviceProvider);
        nameStep.Children.Add(nameHint);

        var nameBox = new TextBox { Name = "NewServerNameBox" };
        nameScope.Register("NewServerNameBox", nameBox);
        nameBox.Classes.Add("ft-input");
        // TextBox.Text binds two-way by default, so typing updates NewServerName without an
        // explicit Mode.
        nameBox.Bind(TextBox.TextProperty, new Binding("NewServerName"));
        // Caps typed names at 48 characters.
        nameBox.MaxLength = 48;
        SetLocalized(nameBox, TextBox.PlaceholderTextProperty, "Название", serviceProvider);
        nameStep.Children.Add(nameBox);

        var portLabel = new TextBlock();
        portLabel.Classes.Add("ft-caption");
        SetLocalized(portLabel, TextBlock.TextProperty, "Порт", serviceProvider);
        BindResource(portLabel, TextBlock.ForegroundProperty, "Ft.Brush.Text.Secondary");
        nameStep.Children.Add(portLabel);

        var portBox = new NumericUpDown { Name = "NewServerPortBox" };
        nameScope.Register("NewServerPortBox", portBox);
        portBox.Width = 150;
        portBox.HorizontalAlignment = HorizontalAlignment.Left;
        // NumericUpDown holds a nullable decimal Value, which is why the limits below use the m
        // suffix.
        portBox.Bind(NumericUpDown.ValueProperty, new Binding("NewServerPort"));
        // Ports below 1024 are excluded, and 65535 is the top of the TCP port range. An entry such
        // as 80 is coerced up to 1024 by the control's range.
        portBox.Minimum = 1024m;
        portBox.Maximum = 65535m;
        // The "0" format shows whole numbers only, so a port never renders with decimal places
        // such as 25565.00.
        portBox.FormatString = "0";
        // The numeric box has no label attached to it, so the automation name gives screen readers
        // the same localized text that the caption above shows.
        SetLocalized(portBox, AutomationProperties.NameProperty, "Порт", serviceProvider);
        nameStep.Children.Add(portBox);

        var portHint = new TextBlock();
        portHint.Classes.Add("ft-caption");
        portHint.TextWrapping = TextWrapping.Wrap;
        BindResource(portHint, TextBlock.ForegroundProperty, "Ft.Brush.Text.Secondary");
        SetLocalized(portHint, TextBlock.TextProperty, "25565 — стандартный порт Minecraft. Меняйте, если на этом компьютере уже работает другой сервер.", serviceProvider);
        nameStep.Children.Add(portHint);

        // Step: version
        var versionStep = new StackPanel { Spacing = 8 };
        versionStep.Bind(Visual.IsVisibleProperty, new Binding("IsVersionStep"));
        wizardStack.Children.Add(versionStep);

        var versionHint = new TextBlock();
        versionHint.Classes.Add("ft-caption");
        versionHint.TextWrapping = TextWrapping.Wrap;
        SetLocalized(versionHint, TextBlock.TextProperty, "Друзья подключатся сборкой той же версии: лаунчер подготовит её сам при подключении из «Друзья».", serviceProvider);
        versionStep.Children.Add(versionHint);

        var versionBox = new ComboBox { Name = "NewServerVersionBox" };
        nameScope.Register("NewServerVersionBox", versionBox);
        versionBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        versionBox.MaxWidth = 320;
        // Both the list of choices and the current choice come from the view model. SelectedItem
        // writes the user's pick back to SelectedVersion through its default two-way binding.
        versionBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableVersions"));
        versionBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedVersion"));
        SetLocalized(versionBox, AutomationProperties.NameProperty, "Версия", serviceProvider);
        versionStep.Children.Add(versionBox);

        // Step: access
        var accessStep = new StackPanel { Spacing = 8 };
        accessStep.Bind(Visual.IsVisibleProperty, new Binding("IsAccessStep"));
        wizardStack.Children.Add(accessStep);

        var whitelistText = new TextBlock();
        whitelistText.Classes.Add("ft-body-small");
        whitelistText.TextWrapping = TextWrapping.Wrap;
        SetLocalized(whitelistText, TextBlock.TextProperty, "Войти смогут только игроки из списка сервера (whitelist) с аккаунтом CalbeTia: вы и друзья, которых вы пригласите после создания. Чужие ники сервер не пустит.", serviceProvider);
        accessStep.Children.Add(whitelistText);

        var networkText = new TextBlock();
        networkText.Classes.Add("ft-body-small");
        networkText.TextWrapping = TextWrapping.Wrap;
        BindResource(networkText, TextBlock.ForegroundProperty, "Ft.Brush.Text.Secondary");
        SetLocalized(networkText, TextBlock.TextProperty, "Из интернета сервер доступен, только если вы сами откроете порт на роутере или используете туннель. В домашней сети друзья подключаются по адресу этого компьютера.", serviceProvider);
        accessStep.Children.Add(networkText);

        // Step: confirmation
        var confirmStep = new StackPanel { Spacing = 10 };
        confirmStep.Bind(Visual.IsVisibleProperty, new Binding("IsConfirmStep"));
        wizardStack.Children.Add(confirmStep);

        var summaryText = new TextBlock { Name = "ServerWizardSummary" };
        nameScope.Register("ServerWizardSummary", summaryText);
        summaryText.Classes.Add("ft-body-small");
        summaryText.TextWrapping = TextWrapping.Wrap;
        summaryText.Bind(TextBlock.TextProperty, new Binding("WizardSummary"));
        confirmStep.Children.Add(summaryText);

        var eulaBanner = new Border();
        eulaBanner.Classes.Add("ft-info-banner");
        confirmStep.Children.Add(eulaBanner);

        var eulaCheck = new CheckBox { Name = "EulaCheck" };
        nameScope.Register("EulaCheck", eulaCheck);
        // IsChecked binds two-way by default, so ticking the box sets EulaAccepted. The create
        // button's enabled state depends only on IsBusy, not on this flag.
        eulaCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("EulaAccepted"));
        eulaBanner.Child = eulaCheck;

        var eulaText = new TextBlock();
        // EulaText is bound rather than localized here, so its wording comes from the view model.
        eulaText.Bind(TextBlock.TextProperty, new Binding("EulaText"));
        eulaText.TextWrapping = TextWrapping.Wrap;
        eulaCheck.Content = eulaText;

        // Wizard buttons
        var wizardButtons = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,8,Auto") };
        wizardStack.Children.Add(wizardButtons);

        var cancelButton = new Button();
        cancelButton.Classes.AddRange(new[] { "ft-button", "ft-ghost", "ft-size-sm" });
        SetLocalized(cancelButton, ContentControl.ContentProperty, "Отмена", serviceProvider);
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCreateCommand"));
        // Cancel is shown only when HasServers is true. With an empty list, this view offers no
        // cancel control while the wizard is open.
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("HasServers"));
        wizardButtons.Children.Add(cancelButton);

        var backButton = new Button { Name = "ServerWizardBackButton" };
        Grid.SetColumn(backButton, 2);
        nameScope.Register("ServerWizardBackButton", backButton);
        backButton.Classes.AddRange(new[] { "ft-button", "ft-secondary", "ft-size-sm" });
        SetLocalized(backButton, ContentControl.ContentProperty, "Назад", serviceProvider);
        backButton.Bind(Button.CommandProperty, new Binding("WizardBackCommand"));
        backButton.Bind(Visual.IsVisibleProperty, new Binding("CanGoBack"));
        wizardButtons.Children.Add(backButton);

        var nextButton = new Button { Name = "ServerWizardNextButton" };
        // Next and the Create button below share column 4 and overlap. Which one is visible is
        // decided only by IsNextVisible and IsLastStep from the view model.
        Grid.SetColumn(nextButton, 4);
        nameScope.Register("ServerWizardNextButton", nextButton);
        nextButton.Classes.AddRange(new[] { "ft-button", "ft-primary", "ft-size-sm" });
        SetLocalized(nextButton, ContentControl.ContentProperty, "Далее", serviceProvider);
        nextButton.Bind(Button.CommandProperty, new Binding("WizardNextCommand"));
        nextButton.Bind(Visual.IsVisibleProperty, new Binding("IsNextVisible"));
        wizardButtons.Children.Add(nextButton);

        var createButton = new Button { Name = "CreateServerButton" };
        Grid.SetColumn(createButton, 4);
        nameScope.Register("CreateServerButton", createButton);
        createButton.Classes.AddRange(new[] { "ft-button", "ft-primary", "ft-size-sm" });
        SetLocalized(createButton, ContentControl.ContentProperty, "Создать сервер", serviceProvider);
        createButton.Bind(Button.CommandProperty, new Binding("CreateServerCommand"));
        // Disabled while IsBusy, so the button cannot be clicked again during a running operation.
        // The Start button further down uses the same guard.
        createButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        createButton.Bind(Visual.IsVisibleProperty, new Binding("IsLastStep"));
        wizardButtons.Children.Add(createButton);

        // Server list
        var serversCard = new Border();
        serversCard.Classes.Add("ft-card");
        listStack.Children.Add(serversCard);

        var serversStack = new StackPanel { Spacing = 8 };
        serversCard.Child = serversStack;

        var serversTitle = new TextBlock();
        serversTitle.Classes.Add("ft-h4");
        SetLocalized(serversTitle, TextBlock.TextProperty, "Мои серверы", serviceProvider);
        serversStack.Children.Add(serversTitle);

        var noServersText = new TextBlock();
        noServersText.Classes.Add("ft-caption");
        SetLocalized(noServersText, TextBlock.TextProperty, "Серверов пока нет.", serviceProvider);
        // Shown in the opposite state of HasServers, the same flag that decides whether Cancel
        // appears in the wizard.
        noServersText.Bind(Visual.IsVisibleProperty, new Binding("!HasServers"));
        serversStack.Children.Add(noServersText);

        var serversList = new ItemsControl();
        serversList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Servers"));
        // The panel is produced by a factory method of this view, with serviceProvider passed
        // through. The template builds a new panel each time the ItemsControl needs one.
        serversList.ItemsPanel = new FuncTemplate<Panel?>(() => CreateServerListPanel(serviceProvider));
        // The lambda ignores its item and scope arguments. The generated control receives the
        // LocalServerItemViewModel as its DataContext, so bindings inside CreateServerItem resolve
        // against each item rather than the page view model.
        serversList.ItemTemplate = new FuncDataTemplate<LocalServerItemViewModel>((_, _) => CreateServerItem(serviceProvider));
        serversStack.Children.Add(serversList);

        // Right column: selected server details
        var detailsCard = new Border();
        Grid.SetRow(detailsCard, 1);
        Grid.SetColumn(detailsCard, 2);
        detailsCard.Classes.Add("ft-card");
        root.Children.Add(detailsCard);

        var detailsRoot = new Grid();
        detailsCard.Child = detailsRoot;

        var noSelectionText = new TextBlock();
        noSelectionText.Classes.Add("ft-caption");
        noSelectionText.HorizontalAlignment = HorizontalAlignment.Center;
        noSelectionText.VerticalAlignment = VerticalAlignment.Center;
        SetLocalized(noSelectionText, TextBlock.TextProperty, "Создайте или выберите сервер.", serviceProvider);
        // The placeholder and the details grid use opposite values of HasSelectedServer and share
        // the single cell of detailsRoot, so one replaces the other in the same space.
        noSelectionText.Bind(Visual.IsVisibleProperty, new Binding("!HasSelectedServer"));
        detailsRoot.Children.Add(noSelectionText);

        // Even rows hold content and odd rows are 8-pixel spacers: 0 summary, 2 connect hint, 4
        // console, 6 command line, 8 invitations, 10 backups. Only row 4 is star-sized, so the
        // console absorbs all leftover height and is the part that shrinks when space is tight.
        var details = new Grid { RowDefinitions = new RowDefinitions("Auto,8,Auto,8,*,8,Auto,8,Auto,8,Auto") };
        details.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedServer"));
        detailsRoot.Children.Add(details);

        // The * column lets the name, state and addresses take the width left after the Auto-sized
        // action buttons.
        var summaryGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        details.Children.Add(summaryGrid);

        var serverInfo = new StackPanel();
        summaryGrid.Children.Add(serverInfo);

        var serverName = new TextBlock { Name = "SelectedServerName" };
        nameScope.Register("SelectedServerName", serverName);
        serverName.Classes.Add("ft-h4");
        // Paths through SelectedServer read from the selected item's view model. The whole details
        // grid is hidden while HasSelectedServer is false.
        serverName.Bind(TextBlock.TextProperty, new Binding("SelectedServer.Name"));
        serverInfo.Children.Add(serverName);

        var serverState = new TextBlock { Name = "SelectedServerState" };
        nameScope.Register("SelectedServerState", serverState);
        serverState.Classes.Add("ft-caption");
        serverState.Bind(TextBlock.TextProperty, new Binding("SelectedServer.StateText"));
        serverInfo.Children.Add(serverState);

        // SelectableTextBlock lets the user select and copy the address.
        var serverAddress = new SelectableTextBlock { Name = "SelectedServerAddress" };
        nameScope.Register("SelectedServerAddress", serverAddress);
        serverAddress.Classes.Add("ft-caption");
        // LocFormat.Instance receives the address as the value and the pattern as
        // ConverterParameter. The pattern has a single {0} slot for the address.
        serverAddress.Bind(TextBlock.TextProperty, new Binding("SelectedServer.Address")
        {
            Converter = LocFormat.Instance,
            ConverterParameter = "Адрес для друзей: {0}",
        });
        serverInfo.Children.Add(serverAddress);

        var otherAddresses = new SelectableTextBlock { Name = "OtherAddressesText" };
        nameScope.Register("OtherAddressesText", otherAddresses);
        otherAddresses.Classes.Add("ft-caption");
        otherAddresses.TextWrapping = TextWrapping.Wrap;
        otherAddresses.Bind(TextBlock.TextProperty, new Binding("OtherAddressesText"));
        // Hidden when OtherAddressesText is null or empty, so the line takes no space when there
        // is nothing to list.
        otherAddresses.Bind(Visual.IsVisibleProperty, new Binding("OtherAddressesText") { Converter = StringConverters.IsNotNullOrEmpty });
        serverInfo.Children.Add(otherAddresses);

        var serverActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(serverActions, 1);
        summaryGrid.Children.Add(serverActions);

        var startButton = new Button { Name = "StartServerButton" };
        nameScope.Register("StartServerButton", startButton);
        startButton.Classes.AddRange(new[] { "ft-button", "ft-primary", "ft-size-sm" });
        SetLocalized(startButton, ContentControl.ContentProperty, "Запустить", serviceProvider);
        startButton.Bind(Button.CommandProperty, new Binding("StartServerCommand"));
        // Start follows SelectedServer.IsStopped and Stop follows SelectedServer.IsRunning through
        // independent bindings. Whether one, both or neither shows depends on how the item view
        // model sets those two flags.
        startButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedServer.IsStopped"));
        startButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        serverActions.Children.Add(startButton);

        var stopButton = new Button { Name = "StopServerButton" };
        nameScope.Register("StopServerButton", stopButton);
        stopButton.Classes.AddRange(new[] { "ft-button", "ft-secondary", "ft-size-sm" });
        SetLocalized(stopButton, ContentControl.ContentProperty, "Остановить", serviceProvider);
        stopButton.Bind(Button.CommandProperty, new Binding("StopServerCommand"));
        stopButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedServer.IsRunning"));
        serverActions.Children.Add(stopButton);

        var connectHint = new TextBlock();
        Grid.SetRow(connectHint, 2);
        connectHint.Classes.Add("ft-caption");
        connectHint.TextWrapping = TextWrapping.Wrap;
        SetLocalized(connectHint, TextBlock.TextProperty, "Друзья подключаются по этому адресу: в одной сети — сразу, через интернет — если на роутере открыт порт. Туннель CalbeTia без проброса портов появится позже.", serviceProvider);
        details.Children.Add(connectHint);

        // Console
        var consoleBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
        };
        Grid.SetRow(consoleBorder, 4);
        // The console background is a themed resource, kept live by BindResource like the text
        // brushes.
        BindResource(consoleBorder, Border.BackgroundProperty, "Ft.Brush.Background.Console");
        details.Children.Add(consoleBorder);

        var consoleScroll = new ScrollViewer { Name = "ServerConsoleScroll" };
        nameScope.Register("ServerConsoleScroll", consoleScroll);
        // Unlike the left list, this viewer allows horizontal scrolling, so console content wider
        // than the card scrolls sideways instead of being squeezed.
        consoleScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        consoleBorder.Child = consoleScroll;

        var consoleList = new ItemsControl { Name = "ServerConsoleList" };
        nameScope.Register("ServerConsoleList", consoleList);
        consoleList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConsoleLines"));
        // Each console entry is a plain string. CreateConsoleLine builds the control, and the
        // string becomes its DataContext.
        consoleList.ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateConsoleLine(serviceProvider));
        consoleScroll.Content = consoleList;

        var commandGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
        Grid.SetRow(commandGrid, 6);
        details.Children.Add(commandGrid);

        var commandBox = new TextBox { Name = "ServerCommandBox" };
        nameScope.Register("ServerCommandBox", commandBox);
        commandBox.Classes.Add("ft-input");
        // ServerCommandText is written as the user types. The send button passes no
        // CommandParameter, so the text reaches the command only through this property.
        commandBox.Bind(TextBox.TextProperty, new Binding("ServerCommandText"));
        SetLocalized(commandBox, TextBox.PlaceholderTextProperty, "Команда сервера, например: time set day", serviceProvider);
        commandGrid.Children.Add(commandBox);

        var sendCommandButton = new Button { Name = "SendServerCommandButton" };
        nameScope.Register("SendServerCommandButton", sendCommandButton);
        Grid.SetColumn(sendCommandButton, 2);
        sendCommandButton.Classes.AddRange(new[] { "ft-button", "ft-secondary", "ft-size-sm" });
        SetLocalized(sendCommandButton, ContentControl.ContentProperty, "Выполнить", serviceProvider);
        sendCommandButton.Bind(Button.CommandProperty, new Binding("SendCommandCommand"));
        commandGrid.Children.Add(sendCommandButton);

        // Invitations
        var inviteStack = new StackPanel { Spacing = 6 };
        Grid.SetRow(inviteStack, 8);
        details.Children.Add(inviteStack);

        var inviteTitle = new TextBlock();
        inviteTitle.Classes.Add("ft-h4");
        SetLocalized(inviteTitle, TextBlock.TextProperty, "Кого пустить", serviceProvider);
        inviteStack.Children.Add(inviteTitle);

        var noFriendsText = new TextBlock();
        noFriendsText.Classes.Add("ft-caption");
        SetLocalized(noFriendsText, TextBlock.TextProperty, "Сначала добавьте друзей на странице «Друзья».", serviceProvider);
        // The hint shows only while HasFriends is false. The friend list and the save button below
        // stay in place regardless.
        noFriendsText.Bind(Visual.IsVisibleProperty, new Binding("!HasFriends"));
        inviteStack.Children.Add(noFriendsText);

        var friendsList = new ItemsControl();
        friendsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("InviteFriends"));
        // Same factory pattern as the server list: each friend row is built by
        // CreateInviteFriendItem, with an InviteFriendViewModel as its DataContext.
        friendsList.ItemsPanel = new FuncTemplate<Panel?>(() => CreateInviteFriendsPanel(serviceProvider));
        friendsList.ItemTemplate = new FuncDataTemplate<InviteFriendViewModel>((_, _) => CreateInviteFriendItem(serviceProvider));
        inviteStack.Children.Add(friendsList);

        var inviteButton = new Button { Name = "InviteFriendsButton" };
        nameScope.Register("InviteFriendsButton", inviteButton);
        inviteButton.Classes.AddRange(new[] { "ft-button", "ft-primary", "ft-size-sm" });
        inviteButton.HorizontalAlignment = HorizontalAlignment.Left;
        SetLocalized(inviteButton, ContentControl.ContentProperty, "Сохранить список и пригласить", serviceProvider);
        inviteButton.Bind(Button.CommandProperty, new Binding("SaveInvitesCommand"));
        inviteStack.Children.Add(inviteButton);

        // Backups
        var backupStack = new StackPanel { Spacing = 6 };
        Grid.SetRow(backupStack, 10);
        // The whole backup section, including its title, disappears when CanManageBackups is
        // false. Row 10 is Auto-sized, so it then takes no height.
        backupStack.Bind(Visual.IsVisibleProperty, new Binding("CanManageBackups"));
        details.Children.Add(backupStack);

        var backupHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        backupStack.Children.Add(backupHeader);

        var backupTitle = new TextBlock();
        backupTitle.Classes.Add("ft-h4");
        SetLocalized(backupTitle, TextBlock.TextProperty, "Копии мира", serviceProvider);
        backupTitle.VerticalAlignment = VerticalAlignment.Center;
        backupHeader.Children.Add(backupTitle);

        var backupButton = new Button { Name = "CreateServerBackupButton" };
        nameScope.Register("CreateServerBackupButton", backupButton);
        Grid.SetColumn(backupButton, 1);
        backupButton.Classes.AddRange(new[] { "ft-button", "ft-secondary", "ft-size-sm" });
        SetLocalized(backupButton, ContentControl.ContentProperty, "Сделать копию", serviceProvider);
        backupButton.Bind(Button.CommandProperty, new Binding("CreateBackupCommand"));
        // With no selected server the binding path fails, and FallbackValue false keeps the button
        // disabled instead of leaving it at its default enabled state.
        backupButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedServer.IsStopped") { FallbackValue = false });
        // The tooltip is set unconditionally, so it also appears while the button is enabled.
        SetLocalized(backupButton, ToolTip.TipProperty, "Доступно, когда сервер остановлен", serviceProvider);
        backupHeader.Children.Add(backupButton);

        var noBackupsText = new TextBlock();
        noBackupsText.Classes.Add("ft-caption");
        // The caption only states the five-copy limit to the user; nothing in this view applies
        // that count.
        SetLocalized(noBackupsText, TextBlock.TextProperty, "Копий пока нет. Хранятся 5 последних, вне папки сервера.", serviceProvider);
        noBackupsText.Bind(Visual.IsVisibleProperty, new Binding("!HasBackups"));
        backupStack.Children.Add(noBackupsText);

        var backupList = new ItemsControl { Name = "ServerBackupList" };
        nameScope.Register("ServerBackupList", backupList);
        backupList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Backups"));
        backupList.ItemsPanel = new FuncTemplate<Panel?>(() => CreateBackupListPanel(serviceProvider));
        // Backup rows follow the same factory pattern, with a ServerBackupItemViewModel as each
        // row's DataContext.
        backupList.ItemTemplate = new FuncDataTemplate<ServerBackupItemViewModel>((_, _) => CreateBackupItem(serviceProvider));
        backupStack.Children.Add(backupList);

        // The scope is attached to the view and then completed. Complete comes last because a
        // completed NameScope rejects further Register calls, so every named control must be
        // registered before this point.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Resolves a localized value through TExtension for the given key. If ProvideValue returns a
    /// BindingBase, the property is bound so it can change after creation; otherwise the returned
    /// object is set once as a local value. For example, the "Отмена" key becomes either a binding
    /// on the Cancel button's Content or a fixed value, depending on what the extension returns.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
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

    /// <summary>
    /// GetResourceObservable looks the key up from the control's place in the tree and pushes a new
    /// value whenever the resource changes. The brush therefore tracks theme switches instead of
    /// being read once.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
