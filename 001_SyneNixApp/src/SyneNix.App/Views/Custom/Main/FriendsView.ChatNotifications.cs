/*
 * Connects the friends view's chat area to its view model. At construction it resolves the view
 * model from the application's service provider and subscribes to the view model's scroll and
 * toast events and to change notifications from its chat item collection. Each attach subscribes
 * again, initializes the view model, sets up notification click handling and preferences, then
 * rebuilds the chat panel through FriendsChatRenderer and scrolls to the bottom. Each detach
 * removes those subscriptions, clears the renderer and disposes the preferences. New chat items
 * can raise local notifications, and their message ids are recorded in the renderer's Controls
 * map.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SyneNix.App.UI;
using SyneNix.Core.Capabilities;
using SyneNix.Core.Session;
using SyneNix.Core.Services;
using SyneNix.Presentation.Main.Friends;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Specialized;

namespace SyneNix.App.Views.Custom.Main;

public partial class FriendsView : UserControl
{
    /// <summary>
    /// Both item panel templates produce the same StackPanel with 6-pixel spacing, and the message
    /// template builds a new bubble control for each item.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChatItemsPanelTemplate = new(CreateSpacedItemsPanel);
    private static readonly FuncDataTemplate<object> ChatMessageTemplate = new((_, _) => CreateChatMessageBubble());
    private static readonly FuncTemplate<Panel?> SecondaryItemsPanelTemplate = new(CreateSpacedItemsPanel);

    /// <summary>
    /// Resolved once in the constructor and kept for the view's lifetime, so every subscription in
    /// this class targets this one instance.
    /// </summary>
    private readonly FriendsViewModel _vm;
    /// <summary>
    /// Holds the collection that was actually subscribed, so the handler is removed from that same
    /// object even if Chat.Items later refers to another one.
    /// </summary>
    private INotifyCollectionChanged? _chatItemsNotifier;
    /// <summary>
    /// Null when no subscription is active, which makes UnsubscribeChatNotifications do nothing.
    /// </summary>
    private ILocalNotificationService? _chatNotifier;
    /// <summary>
    /// Created from loaded settings on each attach and disposed on detach. While it is null,
    /// new-message notifications are not sent and the settings toggle does nothing.
    /// </summary>
    private FriendsNotificationPreferences? _notificationPreferences;
    /// <summary>
    /// Limits the one-cycle yield before the full rebuild to the first attach only.
    /// </summary>
    private bool _initialChatRenderDone;

    public FriendsView()
    {
        InitializeComponent();

        _vm = ResolveViewModel();
        DataContext = _vm;

        SubscribeViewModelEvents(_vm);
        SubscribeChatItems();

        AttachedToVisualTree += async (_, _) =>
        {
            // The constructor has already subscribed, so removing the handlers before adding them
            // leaves exactly one of each after the first attach. On later attaches the removal
            // does nothing.
            UnsubscribeViewModelEvents(_vm);
            SubscribeViewModelEvents(_vm);
            SubscribeChatItems();

            // The full rebuild runs only after initialization and notification setup, so it
            // renders the items those steps have loaded.
            await _vm.InitializeAndFocusSearchAsync();
            await SetupChatNotificationsAsync();

            if (!_initialChatRenderDone)
            {
                _initialChatRenderDone = true;
                await Task.Yield(); // yield one dispatcher cycle
            }

            FriendsChatRenderer.FullRebuild(ChatPanel, _vm);
            ScrollChatToEnd();
        };

        // Releases everything the attach handler set up, so the view model, the collection and the
        // notification service keep no handlers of this view while it is detached.
        DetachedFromVisualTree += (_, _) =>
        {
            UnsubscribeViewModelEvents(_vm);
            UnsubscribeChatItems();
            UnsubscribeChatNotifications();
            FriendsChatRenderer.Clear();
            DisposeNotificationPreferences();
        };
    }

    private static Panel? CreateSpacedItemsPanel()
    {
        return new StackPanel { Spacing = 6 };
    }

    /// <summary>
    /// Puts both bubble variants in one single-cell Grid. The IsOutgoing and IsIncoming bindings
    /// decide which one is visible, so an item with both false shows nothing. Text, TimeText and
    /// the flags all resolve against the item's DataContext.
    /// </summary>
    private static Control CreateChatMessageBubble()
    {
        var outgoingText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        outgoingText.Bind(TextBlock.TextProperty, new Binding("Text"));

        var outgoingTime = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        outgoingTime.Classes.Add("ft-caption");
        outgoingTime.Bind(TextBlock.TextProperty, new Binding("TimeText"));

        var outgoingPanel = new StackPanel();
        outgoingPanel.Children.Add(outgoingText);
        outgoingPanel.Children.Add(outgoingTime);

        var outgoingBubble = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 520,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(12),
            Child = outgoingPanel
        };
        // The brush comes from a resource observable, so it follows theme changes instead of being
        // read once.
        outgoingBubble.Bind(Border.BackgroundProperty, outgoingBubble.GetResourceObservable("Ft.Brush.Background.Card.Selected"));
        outgoingBubble.Bind(Visual.IsVisibleProperty, new Binding("IsOutgoing"));

        var incomingText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        incomingText.Bind(TextBlock.TextProperty, new Binding("Text"));

        var incomingTime = new TextBlock();
        incomingTime.Classes.Add("ft-caption");
        incomingTime.Bind(TextBlock.TextProperty, new Binding("TimeText"));

        var incomingPanel = new StackPanel();
        incomingPanel.Children.Add(incomingText);
        incomingPanel.Children.Add(incomingTime);

        var incomingBubble = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 520,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = incomingPanel
        };
        // Incoming bubbles get a divider-colored border, whereas outgoing bubbles use a filled
        // background.
        incomingBubble.Bind(Border.BorderBrushProperty, incomingBubble.GetResourceObservable("Ft.Brush.Stroke.Divider"));
        incomingBubble.Bind(Visual.IsVisibleProperty, new Binding("IsIncoming"));

        var grid = new Grid();
        grid.Children.Add(outgoingBubble);
        grid.Children.Add(incomingBubble);
        return grid;
    }

    private void ScrollChatToEnd()
    {
        // Background priority lets pending layout run first, so ScrollToEnd sees an extent that
        // includes newly added rows.
        Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private void ScrollChatToMessage(object? vm)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Expects the scroll content to be a StackPanel whose children carry their item in
            // Tag. With any other content, or a null target, it returns without doing anything.
            var panel = ChatScroll.Content as StackPanel;
            if (panel is null || vm is null)
                return;

            foreach (var child in panel.Children)
            {
                // Matches by reference first, then by MessageId, so a different
                // FriendChatMessageView instance for the same message still finds its row. The
                // first match wins.
                if (ReferenceEquals(child.Tag, vm)
                    || (vm is FriendChatMessageView mv && child.Tag is FriendChatMessageView tagged && tagged.MessageId == mv.MessageId))
                {
                    child.BringIntoView();
                    return;
                }
            }
        }, DispatcherPriority.Background);
    }

    private FriendsViewModel ResolveViewModel()
    {
        // Requires the running application to be App with a non-null Services provider. Otherwise
        // construction fails with InvalidOperationException.
        if (Application.Current is App { Services: { } services })
            return services.GetRequiredService<FriendsViewModel>();

        throw new InvalidOperationException("Не найден сервис FriendsViewModel");
    }

    private void SubscribeViewModelEvents(FriendsViewModel vm)
    {
        vm.FriendsChatScrollToEndRequested += OnFriendsChatScrollToEndRequested;
        vm.FriendsChatScrollToMessageRequested += OnFriendsChatScrollToMessageRequested;
        vm.FriendChatPeerOnlineToast += OnFriendChatPeerOnlineToast;
    }

    private void UnsubscribeViewModelEvents(FriendsViewModel vm)
    {
        vm.FriendsChatScrollToEndRequested -= OnFriendsChatScrollToEndRequested;
        vm.FriendsChatScrollToMessageRequested -= OnFriendsChatScrollToMessageRequested;
        vm.FriendChatPeerOnlineToast -= OnFriendChatPeerOnlineToast;
    }

    private void SubscribeChatItems()
    {
        // Removing any earlier subscription first keeps repeated calls to one handler. If Items
        // does not implement INotifyCollectionChanged, nothing is subscribed.
        UnsubscribeChatItems();
        _chatItemsNotifier = _vm.Chat.Items as INotifyCollectionChanged;
        if (_chatItemsNotifier is not null)
            _chatItemsNotifier.CollectionChanged += OnChatItemsCollectionChanged;
    }

    private void UnsubscribeChatItems()
    {
        if (_chatItemsNotifier is not null)
            _chatItemsNotifier.CollectionChanged -= OnChatItemsCollectionChanged;
        _chatItemsNotifier = null;
    }

    private void SubscribeChatNotifications(ILocalNotificationService notifier)
    {
        _chatNotifier = notifier;
        notifier.ClickedFriendChat += OnChatNotificationClicked;
    }

    private void UnsubscribeChatNotifications()
    {
        if (_chatNotifier is null)
            return;

        _chatNotifier.ClickedFriendChat -= OnChatNotificationClicked;
        _chatNotifier = null;
    }

    private async Task SetupChatNotificationsAsync()
    {
        // Clears the previous subscription, so repeated attaches leave only one handler on the
        // notification service.
        UnsubscribeChatNotifications();

        var appState = (Application.Current as App)?.Services?.GetRequiredService<AppState>();

        // While the splash is flagged to animate, subscription and preference loading wait five
        // seconds. The flag is cleared at the end of this method, so later attaches skip the wait.
        if (appState?.AnimateSplashOnNextAttach == true)
            await Task.Delay(5000);

        if (Application.Current is App { Services: { } services })
            SubscribeChatNotifications(services.GetRequiredService<ILocalNotificationService>());

        // The old preferences are disposed before loading, so if settings come back null the field
        // stays null instead of keeping stale values.
        DisposeNotificationPreferences();
        var settings = await _vm.LoadLocalNotificationSettingsAsync();
        if (settings is not null)
        {
            _notificationPreferences = new FriendsNotificationPreferences(settings);
        }

        if (appState is not null)
            appState.AnimateSplashOnNextAttach = false;
    }

    private void DisposeNotificationPreferences()
    {
        if (_notificationPreferences is null)
            return;

        _notificationPreferences.Dispose();
        _notificationPreferences = null;
    }

    private void OnChatNotificationClicked(string? friendPublicKey)
    {
        // Rebuilds only when the clicked notification belongs to the chat that is currently open.
        // A click for another friend's chat is ignored here.
        var state = App.ActiveServices?.GetRequiredService<FriendsViewState>();

        if (state.CurrentChatFriendPublicKey != friendPublicKey)
            return;

        // Clearing first discards the renderer's existing state, so FullRebuild starts from an
        // empty panel.
        FriendsChatRenderer.Clear();
        FriendsChatRenderer.FullRebuild(ChatPanel, _vm);
        ScrollChatToEnd();
    }

    private void OnFriendsChatScrollToEndRequested()
    {
        var state = App.ActiveServices?.GetRequiredService<FriendsViewState>();
        // Syncs the panel with the view model before scrolling, so the scroll covers messages the
        // renderer has not drawn yet.
        FriendsChatRenderer.SyncFromViewModelIfNeeded(ChatPanel, _vm, state);
        ScrollChatToEnd();
    }

    private void OnFriendsChatScrollToMessageRequested(object? vm, string? _)
    {
        var state = App.ActiveServices?.GetRequiredService<FriendsViewState>();
        FriendsChatRenderer.SyncFromViewModelIfNeeded(ChatPanel, _vm, state);
        // The first argument is the item to bring into view. The string argument is not used in
        // this method.
        ScrollChatToMessage(vm);
    }

    private void OnChatItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var appState = App.ActiveServices?.GetRequiredService<AppState>();

        // Reset and Replace are ignored. Of the remaining actions, Add and Move carry NewItems,
        // while Remove does not.
        if (e.Action is NotifyCollectionChangedAction.Reset or NotifyCollectionChangedAction.Replace)
            return;

        // Sends one notification per new item, but only when the active page is not Friends and
        // new-message notifications are enabled. For example, two messages added while another
        // page is active send two notifications, and the same messages on the Friends page send
        // none.
        if (e.NewItems is {Count: > 0} && appState is {ActivePageKey: not "Friends"} && _notificationPreferences is { ChatNewMessageEnabled: true })
            foreach (var newItem in e.NewItems)
                _chatNotifier?.NewMessageFromFriend(newItem);

        if (e.NewItems is not null)
        {
            foreach (var newItem in e.NewItems)
            {
                // Records each new message id once. Ids already present and items that are not
                // FriendChatMessageView are skipped.
                if (newItem is FriendChatMessageView vm
                    && !FriendsChatRenderer.Controls.ContainsKey(vm.MessageId))
                    FriendsChatRenderer.Controls.Add(vm.MessageId);
            }
        }
    }

    private void OnOpenNotificationSettings(object? sender, RoutedEventArgs e)
    {
        // Does nothing until preferences have loaded. Otherwise it flips only the new-friend flag
        // and passes all three flags to the view model without awaiting.
        var prefs = _notificationPreferences;
        if (prefs is null)
            return;

        prefs.ChatNewFriendEnabled = !prefs.ChatNewFriendEnabled;

        _ = _vm.ApplyLocalNotificationSettingsAsync(
            prefs.ChatNewFriendEnabled,
            prefs.ChatNewMessageEnabled,
            prefs.ToastsEnabled);
    }

    /// <summary>
    /// Shows only arrivalLine in the trailing toast.
    /// </summary>
    private async void OnFriendChatPeerOnlineToast(string peerIdentityKey, string arrivalLine)
    {
        await TrailingToast.ShowAsync(arrivalLine);
    }
}
