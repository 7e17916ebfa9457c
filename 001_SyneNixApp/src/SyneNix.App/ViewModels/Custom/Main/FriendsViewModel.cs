/*
 * Runs the friends page: it loads friends, friend requests, unread counts, builds shared by
 * friends and server invites from the social and world-session services, and exposes them as
 * observable collections and computed flags for binding. RefreshAsync reloads all of it, then
 * regroups friends into playing, online and offline lists and rebuilds the selected friend's
 * builds and server. Several actions (adding, removing, accepting, installing) end by calling
 * RefreshAsync again. Presence changes and account switches arrive as events that are posted to
 * the UI thread. A dispatcher timer polls the open chat only between ActivateAsync and
 * DeactivateAsync, and most service failures become ErrorMessage rather than exceptions.
 */
using System.Collections.ObjectModel;
using System.IO;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Social;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;
using Avalonia.Threading;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Friends;
using SyneNix.App.Services.Launching;
using SyneNix.App.Services.Sidebar;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Servers;

using SyneNix.Core.Localization;
namespace SyneNix.App.ViewModels.Custom.Main;

public partial class FriendsViewModel : PageViewModelBase
{
    /// <summary>
    /// Services are nullable because the parameterless constructor leaves them unset; most members
    /// check for null and return quietly instead of failing.
    /// </summary>
    private readonly ISocialService? _social;
    private readonly IAccountSessionService? _accounts;
    private readonly IInstanceManagerService? _instances;
    private readonly ISharedBuildPackager? _packager;
    private readonly IWorldSessionsClient? _worldSessions;
    private readonly IInstanceLaunchService? _launcher;
    private readonly GameSessionCoordinator? _gameSessions;
    /// <summary>
    /// Profiles offered for sharing. ShareInstanceIndex indexes this array, and ShareableInstances
    /// holds its display strings in the same order, so RefreshAsync rebuilds both together.
    /// </summary>
    private IReadOnlyList<GameInstanceProfile> _instanceProfiles = [];
    /// <summary>
    /// Each tick re-reads the whole message list of the selected friend and marks it read.
    /// </summary>
    private static readonly TimeSpan ChatRefreshInterval = TimeSpan.FromSeconds(5);
    private readonly DispatcherTimer? _chatTimer;
    /// <summary>
    /// Supplies ServerOf and StatusOf for each friend; its Changed event triggers ApplyStatuses.
    /// </summary>
    private readonly FriendPresenceCoordinator? _presence;

    /// <summary>Вкладки: «Друзья», «Заявки», «Общее».</summary>
    public const int FriendsSection = 0;
    public const int RequestsSection = 1;
    public const int SharedSection = 2;

    /// <summary>
    /// _friendPage receives the friend before navigation to the "friend" page, and _pages navigates
    /// by page key; CanOpenProfile needs both.
    /// </summary>
    private readonly IDialogService? _dialogs;
    private readonly FriendPageRequest? _friendPage;
    private readonly ISidebarNavigationService? _pages;

    /// <summary>
    /// Обновляет статусы друзей на месте и перегруппировывает их.
    /// </summary>
    public void ApplyStatuses()
    {
        // Updates the existing item instances rather than recreating them, so bindings and
        // IsSelected survive. Without a presence coordinator every friend becomes Offline with no
        // server.
        foreach (var friend in Friends)
        {
            friend.ServerName = _presence?.ServerOf(friend.PlayerId);
            friend.Status = _presence?.StatusOf(friend.PlayerId) ?? FriendStatus.Offline;
        }
        // Group membership is computed from the items, so the groups must be rebuilt after
        // statuses change.
        RegroupFriends();
    }


    /// <summary>
    /// Сессия сменилась — экран не должен помнить предыдущий аккаунт.
    /// </summary>
    public void ResetForAccountChange()
    {
        // Setting SelectedFriend to null runs OnSelectedFriendChanged, which clears the selection
        // marks and empties SelectedFriendBuilds.
        SelectedFriend = null;
        OpenedBuild = null;
        ChatInput = string.Empty;
        BuildCode = string.Empty;
        NewFriendNickname = string.Empty;
        StatusMessage = null;
        // Clear on these collections does not raise the computed Has* and header properties, hence
        // the explicit notifications below.
        Friends.Clear();
        IncomingRequests.Clear();
        OutgoingRequests.Clear();
        Messages.Clear();
        IncomingBuilds.Clear();
        FriendServers.Clear();
        OnPropertyChanged(nameof(HasFriends));
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(HasOutgoingRequests));
        OnPropertyChanged(nameof(HasIncomingBuilds));
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(HasFriendServers));
        OnPropertyChanged(nameof(RequestsHeader));
        OnPropertyChanged(nameof(SharedHeader));
        OnPropertyChanged(nameof(HasNoRequests));
        // OnSectionIndexChanged raises the three section flags for the reset tab.
        SectionIndex = FriendsSection;
        // The groups and the selected-friend panel still hold references to the old account's
        // friends until they are rebuilt from the now empty lists. New data appears only on the
        // next RefreshAsync.
        RegroupFriends();
        UpdateSelectedFriendItems();
    }

    /// <summary>
    /// Both event handlers post their work through Dispatcher.UIThread, so collection changes run
    /// on the UI thread whichever thread raises the event.
    /// </summary>
    public FriendsViewModel(
        ISocialService social,
        IAccountSessionService accounts,
        IInstanceManagerService instances,
        ISharedBuildPackager packager,
        IWorldSessionsClient? worldSessions = null,
        IInstanceLaunchService? launcher = null,
        GameSessionCoordinator? gameSessions = null,
        IDialogService? dialogs = null,
        FriendPageRequest? friendPage = null,
        ISidebarNavigationService? pages = null,
        FriendPresenceCoordinator? presence = null)
    {
        _presence = presence;
        if (presence is not null)
            presence.Changed += (_, _) => Dispatcher.UIThread.Post(ApplyStatuses);
        _friendPage = friendPage;
        _pages = pages;
        _dialogs = dialogs;
        _worldSessions = worldSessions;
        _launcher = launcher;
        _gameSessions = gameSessions;
        _social = social;
        _accounts = accounts;
        _instances = instances;
        _packager = packager;
        // A DispatcherTimer created this way is stopped. ActivateAsync starts it and
        // DeactivateAsync stops it, so polling runs only while the page is active.
        _chatTimer = new DispatcherTimer { Interval = ChatRefreshInterval };
        // Each tick reloads the chat of whichever friend is selected at that moment;
        // RefreshChatAsync returns at once when none is.
        _chatTimer.Tick += async (_, _) => await RefreshChatAsync(markRead: true);
        // `_accounts` here is the non-nullable parameter that was just stored.
        _accounts.AccountChanged += (_, _) => Dispatcher.UIThread.Post(ResetForAccountChange);
    }

    /// <summary>Конструктор без зависимостей.</summary>
    public FriendsViewModel()
    {
    }

    /// <summary>Серверы, на которые зовут друзья.</summary>
    public ObservableCollection<FriendServerItemViewModel> FriendServers { get; } = new();

    /// <summary>Есть ли полученные от друзей приглашения на сервер.</summary>
    public bool HasFriendServers => FriendServers.Count > 0;

    /// <summary>Ник для новой заявки в друзья.</summary>
    [ObservableProperty] private string newFriendNickname = string.Empty;

    /// <summary>Выбранный друг (чат открыт с ним).</summary>
    [ObservableProperty]
    public partial FriendItemViewModel? SelectedFriend { get; private set; }


    /// <summary>Текст сообщения в открытом чате.</summary>
    [ObservableProperty] private string chatInput = string.Empty;

    /// <summary>
    /// Each change regroups friends; matching is a trimmed, culture-aware, case-insensitive
    /// substring test on DisplayName.
    /// </summary>
    [ObservableProperty] private string friendFilter = string.Empty;

    /// <summary>
    /// Success text goes here, while failures go to ErrorMessage, which RunSocialAsync clears at
    /// the start of each action.
    /// </summary>
    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }
    /// <summary>
    /// -1 means nothing is chosen. RefreshAsync resets it to -1 when the list shrinks below it, and
    /// ShareBuildAsync rejects any index outside _instanceProfiles.
    /// </summary>
    [ObservableProperty] private int shareInstanceIndex = -1;
    /// <summary>
    /// True while ShareBuildAsync runs; its finally block resets it even when packing or sending
    /// fails.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSharing { get; private set; }
    /// <summary>Код сборки для открытия по полученному коду.</summary>
    [ObservableProperty] private string buildCode = string.Empty;

    /// <summary>Сборка, открытая по коду (перед установкой).</summary>
    [ObservableProperty]
    public partial SharedBuildItemViewModel? OpenedBuild { get; private set; }

    /// <summary>Активная вкладка: 0 «Друзья», 1 «Заявки», 2 «Общее».</summary>
    [ObservableProperty]
    private int sectionIndex;

    /// <summary>
    /// These flags are computed, and the [ObservableProperty] setter notifies only SectionIndex
    /// itself, so OnSectionIndexChanged raises them.
    /// </summary>
    public bool IsFriendsSection => SectionIndex == FriendsSection;
    public bool IsRequestsSection => SectionIndex == RequestsSection;
    public bool IsSharedSection => SectionIndex == SharedSection;

    /// <summary>Нет ни входящих, ни исходящих заявок.</summary>
    public bool HasNoRequests => !HasIncomingRequests && !HasOutgoingRequests;

    /// <summary>Заголовок вкладки «Заявки» с числом входящих.</summary>
    public string RequestsHeader => IncomingRequests.Count > 0
        ? Loc.F("Заявки · {0}", IncomingRequests.Count)
        : Loc.T("Заявки");

    /// <summary>Заголовок вкладки «Общее» с числом новых сборок.</summary>
    public string SharedHeader
    {
        get
        {
            // For example, three builds of which two are new give the header "Общее · 2". The
            // value is recomputed on every read and is raised by NotifyListsChanged.
            var fresh = IncomingBuilds.Count(build => build.IsNew);
            return fresh > 0 ? Loc.F("Общее · {0}", fresh) : Loc.T("Общее");
        }
    }

    /// <summary>
    /// Exposed to the view as ShowRequestsCommand.
    /// </summary>
    [RelayCommand]
    private void ShowRequests() => SectionIndex = RequestsSection;

    /// <summary>Есть ли друзья.</summary>
    public bool HasFriends   
    {
        get => Friends.Count > 0;
    }

    /// <summary>
    /// None of these flags react to collection changes on their own. NotifyListsChanged and
    /// ResetForAccountChange raise them after the lists are refilled.
    /// </summary>
    public bool HasIncomingRequests => IncomingRequests.Count > 0;
    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;
    public bool HasIncomingBuilds => IncomingBuilds.Count > 0;
    public bool HasSelectedFriend => SelectedFriend is not null;
    public bool HasNoSelectedFriend => SelectedFriend is null;
    public bool HasMessages => Messages.Count > 0;
    /// <summary>
    /// Raised from OnSelectedFriendChanged and NotifyListsChanged, which covers both a selection
    /// change and a reload of ShareableInstances.
    /// </summary>
    public bool CanShare => SelectedFriend is not null && ShareableInstances.Count > 0;

    /// <summary>Заголовок открытого чата.</summary>
    public string ChatTitle => SelectedFriend is null ? string.Empty : Loc.F("Чат с {0}", SelectedFriend.DisplayName);

    /// <summary>Лимит длины сообщения.</summary>
    public int   ChatMaxLength => 1000;
    /// <summary>
    /// Loads the data before polling starts. Refresh failures are caught inside RunSocialAsync, so
    /// the timer starts either way.
    /// </summary>
    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        await RefreshAsync(cancellationToken);
        _chatTimer?.Start();
    }

    /// <summary>
    /// Only polling stops; the loaded lists stay in memory for the next activation.
    /// </summary>
    public override Task DeactivateAsync(CancellationToken cancellationToken)
    {
        _chatTimer?.Stop();
        return Task.CompletedTask;
    }

    /// <summary>Все друзья; по присутствию они разложены в группы ниже.</summary>
    public ObservableCollection<FriendItemViewModel> Friends { get; } = new();
    /// <summary>
    /// The groups hold the same item instances as Friends, filtered by FriendFilter, and only
    /// RegroupFriends rebuilds them.
    /// </summary>
    public ObservableCollection<FriendItemViewModel> PlayingFriends { get; } = new();
    public ObservableCollection<FriendItemViewModel> OnlineFriends { get; } = new();
    public ObservableCollection<FriendItemViewModel> OfflineFriends { get; } = new();

    /// <summary>
    /// These count the filtered groups, so while a filter is active they count only matching
    /// friends.
    /// </summary>
    public string PlayingHeader => Loc.F("Играют · {0}", PlayingFriends.Count);
    public string OnlineHeader => Loc.F("В сети · {0}", OnlineFriends.Count);
    public string OfflineHeader => Loc.F("Не в сети · {0}", OfflineFriends.Count);
    public bool HasPlayingFriends => PlayingFriends.Count > 0;
    public bool HasOnlineFriends => OnlineFriends.Count > 0;
    public bool HasOfflineFriends => OfflineFriends.Count > 0;

    /// <summary>Есть друзья, но поиск никого не нашёл.</summary>
    public bool HasNoFriendMatches => HasFriends && PlayingFriends.Count + OnlineFriends.Count + OfflineFriends.Count == 0;
    /// <summary>Входящие заявки — для баннера вверху.</summary>
    public ObservableCollection<FriendRequestItemViewModel> IncomingRequests { get; } = new();
    /// <summary>
    /// RefreshAsync splits requests between this list and IncomingRequests by their Direction.
    /// </summary>
    public ObservableCollection<FriendRequestItemViewModel> OutgoingRequests { get; } = new();

    /// <summary>Сообщения открытого чата.</summary>
    public ObservableCollection<ChatMessageItemViewModel> Messages { get; } = new();
    /// <summary>
    /// SelectedFriendBuilds and SharedHeader are derived from this list.
    /// </summary>
    public ObservableCollection<SharedBuildItemViewModel> IncomingBuilds { get; } = new();
    /// <summary>
    /// These display strings are kept parallel to _instanceProfiles, one per profile in the same
    /// order.
    /// </summary>
    public ObservableCollection<string> ShareableInstances { get; } = new();
    public string RequestsBannerText => Loc.F("Заявки в друзья: {0}", IncomingRequests.Count);
    /// <summary>
    /// Same count as SharedHeader; both enumerate the builds again on each read.
    /// </summary>
    public int NewSharedCount => IncomingBuilds.Count(build => build.IsNew);
    public bool HasNewShared => NewSharedCount > 0;
    public string SharedBannerText => NewSharedCount > 0
        ? Loc.F("Сборки и серверы от друзей · новых: {0}", NewSharedCount)
        : Loc.T("Сборки и серверы от друзей");
    /// <summary>
    /// Both underlying flags must be raised before this one; RefreshAsync does that through
    /// NotifyListsChanged before notifying HasSharedItems.
    /// </summary>
    public bool HasSharedItems => HasIncomingBuilds || HasFriendServers;

    /// <summary>Сервер выбранного друга (если сейчас открыт).</summary>
    public FriendServerItemViewModel? SelectedFriendServer
    {
        get
        {
            var friend = SelectedFriend;
            if (friend is null)
                return null;
            // Matches invites by host player id. If the same host has several invites, the first
            // one in FriendServers wins.
            return FriendServers.FirstOrDefault(server => server.Invite.HostPlayerId == friend.PlayerId);
        }
    }

    public bool HasSelectedFriendServer => SelectedFriendServer is not null;
    /// <summary>Есть ли сборки от выбранного друга.</summary>
    public bool HasSelectedFriendBuilds => SelectedFriendBuilds.Count > 0;
    /// <summary>
    /// Subset of IncomingBuilds whose owner is the selected friend. UpdateSelectedFriendItems
    /// rebuilds it when the selection or the builds change.
    /// </summary>
    public ObservableCollection<SharedBuildItemViewModel> SelectedFriendBuilds { get; } = new();

    /// <summary>Текст статуса выбранного друга для карточки сбоку.</summary>
    public string SelectedFriendStatusText => SelectedFriend?.StatusText ?? string.Empty;

    [RelayCommand]
    private void ShowShared() => SectionIndex = SharedSection;

    [RelayCommand]
    private void ShowFriends() => SectionIndex = FriendsSection;

    /// <summary>
    /// Runs the server item's own join command; that item was created in RefreshAsync with
    /// JoinFriendServerAsync as its callback. Without an invite from the selected friend this is a
    /// completed no-op.
    /// </summary>
    [RelayCommand]
    private Task JoinSelectedFriendAsync() => SelectedFriendServer?.JoinCommand.ExecuteAsync(null) ?? Task.CompletedTask;

    partial void OnSelectedFriendChanged(FriendItemViewModel? value)
    {
        // Marks only the chosen instance, by reference. An item recreated with the same PlayerId
        // is not marked, which is why RefreshAsync re-selects the new instance by id.
        foreach (var friend in Friends)
            friend.IsSelected = ReferenceEquals(friend, value);
        UpdateSelectedFriendItems();
        OnPropertyChanged(nameof(HasSelectedFriend));
        OnPropertyChanged(nameof(HasNoSelectedFriend));
        OnPropertyChanged(nameof(ChatTitle));
        OnPropertyChanged(nameof(CanShare));
    }

    partial void OnSectionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsFriendsSection));
        OnPropertyChanged(nameof(IsRequestsSection));
        OnPropertyChanged(nameof(IsSharedSection));
    }

    partial void OnFriendFilterChanged(string value) => RegroupFriends();

    /// <summary>Перекладывает друзей в три группы по присутствию и фильтру.</summary>
    public void RegroupFriends()
    {
        // An empty or whitespace-only filter matches every friend.
        var filter = FriendFilter.Trim();
        var matched = Friends
            .Where(friend => filter.Length == 0 || friend.DisplayName.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        Fill(PlayingFriends, matched.Where(friend => friend.IsPlaying));
        // Playing friends are left out of Online so they are not listed twice among the online
        // groups.
        Fill(OnlineFriends, matched.Where(friend => friend.IsOnline && !friend.IsPlaying));
        Fill(OfflineFriends, matched.Where(friend => !friend.IsOnline));

        // Sorts by unread count first, then by name. For example, Bob with 3 unread and alice and
        // Carl with 0 come out as Bob, alice, Carl.
        void Fill(ObservableCollection<FriendItemViewModel> target, IEnumerable<FriendItemViewModel> items)
        {
            target.Clear();
            foreach (var friend in items
                .OrderByDescending(friend => friend.UnreadCount)
                .ThenBy(friend => friend.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                target.Add(friend);
        }

        // Headers and Has* flags depend on the group counts, so they are raised after every
        // regroup.
        foreach (var property in new[] { nameof(PlayingHeader), nameof(OnlineHeader), nameof(OfflineHeader), nameof(HasPlayingFriends), nameof(HasOnlineFriends), nameof(HasOfflineFriends), nameof(HasNoFriendMatches), nameof(SelectedFriendStatusText) })
            OnPropertyChanged(property);
    }

    private void UpdateSelectedFriendItems()
    {
        // Always cleared first, so a null selection leaves the panel empty.
        SelectedFriendBuilds.Clear();
        var friend = SelectedFriend;
        if (friend is not null)
        {
            // Ownership is matched by OwnerPlayerId against the friend's PlayerId.
            foreach (var build in IncomingBuilds.Where(build => build.Build.OwnerPlayerId == friend.PlayerId))
                SelectedFriendBuilds.Add(build);
        }

        OnPropertyChanged(nameof(HasSelectedFriendBuilds));
        OnPropertyChanged(nameof(SelectedFriendServer));
        OnPropertyChanged(nameof(HasSelectedFriendServer));
        OnPropertyChanged(nameof(SelectedFriendStatusText));
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // The parameterless constructor leaves _social unset, so refresh does nothing.
        if (_social is null)
            return;

        await RunSocialAsync(async () =>
        {
            var friends = await _social.GetFriendsAsync(cancellationToken);
            var requests = await _social.GetRequestsAsync(cancellationToken);
            var unreadChats = await _social.GetUnreadChatsAsync(cancellationToken);
            // Expects one entry per friend id, because ToDictionary throws on duplicate keys.
            // Friends missing from the unread list get 0 via GetValueOrDefault.
            var unread = unreadChats.ToDictionary(item => item.FriendPlayerId, item => item.UnreadCount);
            var builds = await _social.GetIncomingBuildsAsync(cancellationToken);
            // The selection is remembered by id because every item below is recreated and the old
            // instance will not be in Friends.
            var selectedId = SelectedFriend?.PlayerId;

            Friends.Clear();
            foreach (var friend in friends)
                Friends.Add(new FriendItemViewModel(friend, unread.GetValueOrDefault(friend.PlayerId), OpenChatAsync));
            // Fills presence for the new items and regroups them.
            ApplyStatuses();

            IncomingRequests.Clear();
            OutgoingRequests.Clear();
            foreach (var request in requests)
            {
                // Each request item gets AcceptAsync and RemoveRequestAsync as its callbacks.
                var item = new FriendRequestItemViewModel(request, AcceptAsync, RemoveRequestAsync);
                (request.Direction == FriendRequestDirection.Incoming ? IncomingRequests : OutgoingRequests).Add(item);
            }

            IncomingBuilds.Clear();
            foreach (var build in builds)
                IncomingBuilds.Add(new SharedBuildItemViewModel(build, InstallBuildAsync));

            if (_instances is not null)
            {
                var profiles = await _instances.GetProfilesAsync(cancellationToken);
                // Серверные сборки отправлять не предлагаем.
                _instanceProfiles = profiles
                    .Where(profile => !profile.Instance.Directory.Contains("ft-server-", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Rebuilt in the same order as _instanceProfiles so that indexes keep matching.
                ShareableInstances.Clear();
                foreach (var profile in _instanceProfiles)
                    ShareableInstances.Add($"{profile.Instance.Name} ({profile.Instance.Loader} {profile.Instance.MinecraftVersion})");
                // An index that is still in range is kept as it is; only an index past the new end
                // resets to -1.
                if (ShareInstanceIndex >= ShareableInstances.Count)
                    ShareInstanceIndex = -1;
            }

            // Without a world-sessions client the invite list is not touched here and keeps
            // whatever it held.
            if (_worldSessions is not null)
            {
                FriendServers.Clear();
                foreach (var invite in await _worldSessions.GetInvitedAsync(cancellationToken))
                    FriendServers.Add(new FriendServerItemViewModel(invite, JoinFriendServerAsync));
                OnPropertyChanged(nameof(HasFriendServers));
            }

            // Выбранный друг мог исчезнуть (удаление, смена аккаунта).
            SelectedFriend = selectedId is null
                ? null
                : Friends.FirstOrDefault(friend => friend.PlayerId == selectedId);
            // The order matters: selection first, then groups, then the panel built from the
            // selection, then the notifications that read all of them.
            RegroupFriends();
            UpdateSelectedFriendItems();
            NotifyListsChanged();
            OnPropertyChanged(nameof(RequestsBannerText));
            OnPropertyChanged(nameof(SharedBannerText));
            OnPropertyChanged(nameof(NewSharedCount));
            OnPropertyChanged(nameof(HasNewShared));
            OnPropertyChanged(nameof(HasSharedItems));
        });
    }

    [RelayCommand]
    private async Task AddFriendAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
            return;

        await RunSocialAsync(async () =>
        {
            // The service returns the nickname it used for the status text. On an exception the
            // input is kept, because the remaining lines are skipped.
            var nickname = await _social.SendRequestAsync(NewFriendNickname, cancellationToken);
            NewFriendNickname = string.Empty;
            StatusMessage = Loc.F("Заявка отправлена игроку {0}.", nickname);
            // Reloads so the new outgoing request appears; the nested RunSocialAsync clears
            // ErrorMessage again.
            await RefreshAsync(cancellationToken);
        });
    }

    [RelayCommand]
    private async Task SendMessageAsync(CancellationToken cancellationToken)
    {
        // Whitespace-only input is ignored, and the text is trimmed before sending.
        if (_social is null || SelectedFriend is null || string.IsNullOrWhiteSpace(ChatInput))
            return;

        var text = ChatInput.Trim();
        await RunSocialAsync(async () =>
        {
            var sent = await _social.SendMessageAsync(SelectedFriend.PlayerId, text, cancellationToken);
            ChatInput = string.Empty;
            // The sent message is appended locally. The next poll redraws only if the count or the
            // last id differs, so a server copy with the same last id causes no redraw.
            Messages.Add(new ChatMessageItemViewModel(sent, isMine: true));
            OnPropertyChanged(nameof(HasMessages));
        });
    }

    private async Task<bool> ConfirmAsync(string title, string message, string confirmText, bool isDanger = false, IReadOnlyList<string>? details = null)
    {
        // With no dialog service every confirmation counts as granted.
        return _dialogs is null || await _dialogs.ConfirmAsync(title, message, confirmText, isDanger, details);
    }

    [RelayCommand]
    private async Task AskRemoveFriendAsync(CancellationToken cancellationToken)
    {
        var friend = SelectedFriend;
        if (friend is not null)
            await RemoveFriendAsync(friend, cancellationToken);
    }

    /// <summary>
    /// Подтверждение и удаление из друзей. Возвращает true, если удалили.
    /// </summary>
    public async Task<bool> RemoveFriendAsync(FriendItemViewModel friend, CancellationToken cancellationToken)
    {
        if (_social is null)
            return false;

        if (!await ConfirmAsync(
                Loc.F("Удалить {0} из друзей?", friend.DisplayName),
                Loc.T("Переписка останется у вас обоих, но писать друг другу и делиться сборками будет нельзя, пока вы снова не добавите друг друга."),
                Loc.T("Удалить из друзей"),
                isDanger: true))
            return false;

        // Set inside the action only after RemoveAsync succeeds. If it throws, RunSocialAsync
        // catches the exception and the method returns false.
        var removed = false;
        await RunSocialAsync(async () =>
        {
            await _social.RemoveAsync(friend.PlayerId, cancellationToken);
            // The chat is cleared only when the removed friend was the open one.
            if (ReferenceEquals(SelectedFriend, friend))
            {
                SelectedFriend = null;
                Messages.Clear();
            }

            StatusMessage = Loc.F("{0} удалён из друзей.", friend.DisplayName);
            removed = true;
            await RefreshAsync(cancellationToken);
        });
        return removed;
    }

    public bool CanOpenProfile => _friendPage is not null && _pages is not null;

    [RelayCommand]
    private Task OpenProfileAsync()
    {
        var friend = SelectedFriend;
        if (friend is null || _friendPage is null || _pages is null)
            return Task.CompletedTask;

        // The friend is stored before navigation so the target page can read it when it opens.
        _friendPage.Set(friend);
        return _pages.NavigateAsync("friend", CancellationToken.None);
    }

    /// <summary>Переходит на страницу друзей и открывает чат с другом.</summary>
    public async Task OpenChatPageAsync(FriendItemViewModel friend)
    {
        SectionIndex = FriendsSection;
        if (_pages is not null)
            await _pages.NavigateAsync("friends", CancellationToken.None);
        // Uses the loaded list's instance with the same PlayerId so that selection marks an item
        // in the list, and falls back to the passed instance when it is not loaded.
        var same = Friends.FirstOrDefault(item => item.PlayerId == friend.PlayerId) ?? friend;
        await OpenChatAsync(same);
    }

    [RelayCommand]
    private async Task ShareBuildAsync(CancellationToken cancellationToken)
    {
        if (_social is null || _packager is null || SelectedFriend is null)
            return;
        // Checked against _instanceProfiles rather than ShareableInstances, because the profile is
        // read from that array.
        if (ShareInstanceIndex < 0 || ShareInstanceIndex >= _instanceProfiles.Count)
        {
            ErrorMessage = Loc.T("Выберите сборку, которой хотите поделиться.");
            return;
        }

        var profile = _instanceProfiles[ShareInstanceIndex];
        var friend = SelectedFriend;
        if (!await ConfirmAsync(
                Loc.F("Отправить «{0}» игроку {1}?", profile.Instance.Name, friend.DisplayName),
                Loc.T("Отправляется только список модов (ссылки Modrinth и хэши файлов) и версия игры. Миры, настройки, скриншоты и ваши файлы не передаются."),
                Loc.T("Отправить")))
            return;

        IsSharing = true;
        try
        {
            await RunSocialAsync(async () =>
            {
                var pack = await _packager.PackAsync(profile, cancellationToken);
                var shared = await _social.ShareBuildAsync(new ShareBuildRequest(
                    profile.Instance.Name,
                    profile.Instance.MinecraftVersion,
                    profile.Instance.Loader,
                    profile.Metadata.TryGetValue("loaderVersion", out var loaderVersion) ? loaderVersion : null,
                    pack.Files,
                    [friend.PlayerId]), cancellationToken);
                // At most five skipped files are named. For example, seven skipped files show the
                // first five followed by "…".
                StatusMessage = Loc.F("«{0}» отправлена {1}: файлов {2}. Код сборки: {3}.", shared.Name, friend.DisplayName, pack.Files.Count, shared.DisplayCode) +
                    (pack.SkippedFiles.Count == 0
                        ? string.Empty
                        : Loc.F(" Не переданы (нет на Modrinth): {0}{1}.", string.Join(", ", pack.SkippedFiles.Take(5)), pack.SkippedFiles.Count > 5 ? "…" : string.Empty));
            });
        }
        finally
        {
            // Runs even when confirmation passed but packing threw outside RunSocialAsync's
            // filter.
            IsSharing = false;
        }
    }

    [RelayCommand]
    private async Task OpenBuildCodeAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
            return;
        await RunSocialAsync(async () =>
        {
            var opened = await _social.OpenBuildByCodeAsync(BuildCode, cancellationToken);
            // A null result also clears any build opened earlier.
            OpenedBuild = opened is null ? null : new SharedBuildItemViewModel(opened, InstallBuildAsync);
            if (opened is null)
                ErrorMessage = Loc.T("Сборка с таким кодом не найдена или срок её действия истёк.");
        });
    }

    private async Task InstallBuildAsync(SharedBuildItemViewModel build)
    {
        if (_packager is null || _instances is null)
            return;
        // Files with a blank Source are counted under "?". The grouping ignores case and keys each
        // group by the first spelling seen, so "modrinth", "Modrinth" and "" give "modrinth: 2, ?:
        // 1".
        var sources = build.Build.Files.GroupBy(file => string.IsNullOrWhiteSpace(file.Source) ? "?" : file.Source, StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{group.Key}: {group.Count()}");
        if (!await ConfirmAsync(
                Loc.F("Установить сборку «{0}»?", build.Name),
                Loc.F("Сборку прислал {0}. Появится новая сборка: {1} {2}. ", build.Build.OwnerDisplayName, SharedBuildLoaderText(build.Build), build.Build.MinecraftVersion)
                    + Loc.T("Лаунчер сам находит файлы в каталогах Modrinth, CurseForge и CalbeTia и сверяет каждый с хэшем от отправителя; ссылки из сборки не используются, другие источники не принимаются."),
                Loc.T("Установить"),
                details: new[] { Loc.F("Файлов: {0} ({1})", build.Build.Files.Count, string.Join(", ", sources)), Loc.F("Код сборки: {0}", build.Code) }))
            return;

        // Имя свободное: сборка приходит из чужого аккаунта и не должна затереть свою.
        var existing = (await _instances.GetProfilesAsync(CancellationToken.None)).Select(profile => profile.Instance.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The name is cut to 40 characters, then numbered from 2 until it is free. If "Pack" and
        // "Pack (2)" exist, the result is "Pack (3)".
        var baseName = build.Build.Name.Length > 40 ? build.Build.Name[..40] : build.Build.Name;
        var unique = baseName;
        for (var n = 2; existing.Contains(unique); n++)
            unique = $"{baseName} ({n})";

        build.IsInstalling = true;
        try
        {
            await RunSocialAsync(async () =>
            {
                await _packager.InstallAsync(build.Build, unique,
                    new Progress<string>(text => build.Progress = text), CancellationToken.None);
                StatusMessage = Loc.F("Сборка установлена как «{0}» — она появилась в разделе «Сборки».", unique);
                await RefreshAsync(CancellationToken.None);
            });
        }
        finally
        {
            // Clears the installing state and progress text even if the install fails.
            build.IsInstalling = false;
            build.Progress = string.Empty;
        }
    }

    private async Task JoinFriendServerAsync(FriendServerItemViewModel server)
    {
        if (_instances is null || _launcher is null)
            return;
        var invite = server.Invite;
        // Сборку создаём под сервер: версия игры как у хоста.
        if (!await ConfirmAsync(
                Loc.F("Подключиться к серверу {0}?", invite.ServerName),
                Loc.F("Сервер запустил {0}. Игра подключится по адресу {1} (Minecraft {2}); сервер увидит ваш ник.", invite.HostName, invite.Address, invite.MinecraftVersion),
                Loc.T("Подключиться")))
            return;

        // The instance name is built from host and version, so a second join to the same host and
        // version reuses the profile found by this exact, case-sensitive name.
        var name = Loc.F("Сервер {0} ({1})", invite.HostName, invite.MinecraftVersion);
        server.IsJoining = true;
        try
        {
            await RunSocialAsync(async () =>
            {
                var profile = (await _instances.GetProfilesAsync(CancellationToken.None))
                                  .FirstOrDefault(item => item.Instance.Name == name)
                              ?? await _instances.CreateAsync(new CreateInstanceRequest(name, invite.MinecraftVersion, "vanilla", null,
                                  new InstanceRuntimeSettings(null, null, null, null, null, null, null, null, null, null, null),
                                  Array.Empty<string>()), CancellationToken.None);
                var result = await _launcher.LaunchToServerAsync(profile.Instance.Id, invite.Address, new Progress<ServerConnectProgress>(step => server.Progress = step.Message), CancellationToken.None);
                // A failed launch reports the launcher's message, or a generic one, and stops
                // before any status or session attach.
                if (!result.Success)
                {
                    ErrorMessage = result.Message ?? Loc.T("Не удалось запустить игру.");
                    return;
                }

                StatusMessage = Loc.F("Подключаемся к серверу {0}: {1}.", invite.HostName, invite.Address);
                // The running game is handed to the session coordinator only when the launcher
                // returned an exit handle.
                if (_gameSessions is not null && result.GameExit is not null)
                    _gameSessions.AttachAsync(name, result.GameExit, result.Log);
            });
        }
        finally
        {
            server.IsJoining = false;
            server.Progress = string.Empty;
        }
    }

    private async Task OpenChatAsync(FriendItemViewModel friend)
    {
        SectionIndex = FriendsSection;
        SelectedFriend = friend;
        // Emptied before loading so the previous friend's messages are never shown under the new
        // title.
        Messages.Clear();
        OnPropertyChanged(nameof(HasMessages));
        await RefreshChatAsync(markRead: true);
    }

    private async Task RefreshChatAsync(bool markRead)
    {
        if (_social is null || SelectedFriend is null)
            return;
        // The friend is captured so the result can be dropped if the selection changes while the
        // request is pending.
        var friend = SelectedFriend;
        try
        {
            var messages = await _social.GetMessagesAsync(friend.PlayerId, before: null, cancellationToken: CancellationToken.None);
            // Without this check a slow response could fill the chat with another friend's
            // messages.
            if (!ReferenceEquals(friend, SelectedFriend))
                return;
            var me = _accounts?.Current?.AccountId;
            // Перерисовываем только при изменениях: иначе список моргает и прокрутка слетает.
            var unchanged = messages.Count == Messages.Count
                            && (messages.Count == 0
                                || messages[^1].Id == Messages[^1].Id);
            if (!unchanged)
            {
                Messages.Clear();
                foreach (var message in messages)
                    Messages.Add(new ChatMessageItemViewModel(message, isMine: me is { } id && message.SenderPlayerId == id));
                OnPropertyChanged(nameof(HasMessages));
            }

            // The read mark is sent only when there are unread messages, so an idle timer makes no
            // extra calls.
            if (markRead && friend.UnreadCount > 0)
            {
                await _social.MarkChatReadAsync(friend.PlayerId, CancellationToken.None);
                friend.UnreadCount = 0;
            }
        }
        catch (SocialException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            ErrorMessage = UserFacingError.Describe(ex);
        }
    }

    /// <summary>
    /// Exceptions from accepting are handled by RunSocialAsync; a successful accept moves the
    /// player into Friends on the refresh.
    /// </summary>
    private Task AcceptAsync(FriendRequestItemViewModel request)
    {
        return RunSocialAsync(async () =>
        {
            await _social!.AcceptRequestAsync(request.PlayerId, CancellationToken.None);
            StatusMessage = Loc.F("{0} теперь у вас в друзьях.", request.DisplayName);
            await RefreshAsync(CancellationToken.None);
        });
    }

    private async Task RemoveRequestAsync(FriendRequestItemViewModel request)
    {
        // Texts depend on direction, but both cases use the same RemoveAsync call below.
        if (!await ConfirmAsync(
                request.IsIncoming ? Loc.F("Отклонить заявку от {0}?", request.DisplayName) : Loc.F("Отменить заявку игроку {0}?", request.DisplayName),
                request.IsIncoming ? Loc.T("Игрок не узнает об отказе, но сможет отправить заявку снова.") : Loc.T("Заявку можно будет отправить снова."),
                request.IsIncoming ? Loc.T("Отклонить") : Loc.T("Отменить заявку")))
            return;

        await RunSocialAsync(async () =>
        {
            await _social!.RemoveAsync(request.PlayerId, CancellationToken.None);
            StatusMessage = request.IsIncoming ? Loc.F("Заявка от {0} отклонена.", request.DisplayName) : Loc.F("Заявка игроку {0} отменена.", request.DisplayName);
            await RefreshAsync(CancellationToken.None);
        });
    }

    private static string SharedBuildLoaderText(SharedBuildInfo build)
    {
        // Shares loader formatting with the instances list so both screens name loaders the same
        // way.
        return InstanceItemViewModel.LoaderDisplay(build.Loader);
    }

    private async Task RunSocialAsync(Func<Task> action)
    {
        // Reset before each action, so a message shows only the latest action's failure.
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (SocialException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            ErrorMessage = UserFacingError.Describe(ex);
        }
    }

    private void NotifyListsChanged()
    {
        // Raises every computed property that depends on collection counts; callers invoke it
        // after refilling the lists.
        OnPropertyChanged(nameof(RequestsHeader));
        OnPropertyChanged(nameof(SharedHeader));
        OnPropertyChanged(nameof(HasNoRequests));
        OnPropertyChanged(nameof(HasFriends));
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(HasOutgoingRequests));
        OnPropertyChanged(nameof(HasIncomingBuilds));
        OnPropertyChanged(nameof(CanShare));
    }

}
