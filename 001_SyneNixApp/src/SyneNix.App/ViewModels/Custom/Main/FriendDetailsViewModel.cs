using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Friends;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Страница друга на маршруте "friend": открывается из «Друзья» → «Профиль».
/// Серверы и сборки друга берёт из уже загруженных списков страницы «Друзья», там же
/// удаление из друзей и чат.</summary>
public partial class FriendDetailsViewModel : PageViewModelBase, IBreadcrumbTitle
{
    private const string FriendsRoute = "friends";

    private readonly FriendPageRequest _request;
    private readonly FriendsViewModel? _friends;
    private readonly ISidebarNavigationService? _pages;

    [ObservableProperty]
    public partial FriendItemViewModel? Friend { get; private set; }

    public FriendDetailsViewModel(
        FriendPageRequest request,
        FriendsViewModel? friends = null,
        ISidebarNavigationService? pages = null)
    {
        _request = request;
        _friends = friends;
        _pages = pages;
        Title = Loc.T("Друг");
    }

    public ObservableCollection<BuildFactViewModel> Facts { get; } = [];

    public ObservableCollection<FriendServerItemViewModel> Servers { get; } = [];

    public ObservableCollection<SharedBuildItemViewModel> Builds { get; } = [];

    public string? BreadcrumbTitle => Friend?.DisplayName;

    public bool HasFriend => Friend is not null;

    public bool IsFriendMissing => Friend is null;

    public bool HasServers => Servers.Count > 0;

    public bool HasBuilds => Builds.Count > 0;

    public override Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The friend is re-read from the shared request on every activation, so the page always
        // shows whoever was set last. All three lists are rebuilt from scratch.
        Friend = _request.Friend;
        Fill();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Servers and builds are the same item objects as on the friends page, not new ones, so their
    /// join and install commands and progress stay shared. Matching is by player id.
    /// </summary>
    private void Fill()
    {
        Facts.Clear();
        Servers.Clear();
        Builds.Clear();

        FriendItemViewModel? friend = Friend;
        if (friend is not null)
        {
            Facts.Add(new BuildFactViewModel(Loc.T("В друзьях с"), friend.Since.ToLocalTime().ToString("dd.MM.yyyy")));
            if (!string.IsNullOrWhiteSpace(friend.ServerName))
            {
                Facts.Add(new BuildFactViewModel(Loc.T("Играет на"), friend.ServerName));
            }
            Facts.Add(new BuildFactViewModel(Loc.T("Непрочитанных сообщений"), friend.UnreadCount.ToString()));

            if (_friends is not null)
            {
                foreach (FriendServerItemViewModel server in _friends.FriendServers.Where(server => server.Invite.HostPlayerId == friend.PlayerId))
                {
                    Servers.Add(server);
                }

                foreach (SharedBuildItemViewModel build in _friends.IncomingBuilds.Where(build => build.Build.OwnerPlayerId == friend.PlayerId))
                {
                    Builds.Add(build);
                }
            }
        }

        // Clearing and refilling the collections does not refresh these flags, so they are raised
        // here. This also runs when Friend is null, so the empty-state views update after removal.
        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(HasBuilds));
    }

    [RelayCommand]
    private Task BackAsync()
    {
        // With no navigation service this does nothing.
        return _pages?.NavigateAsync(FriendsRoute) ?? Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RemoveFriendAsync(CancellationToken cancellationToken)
    {
        if (_friends is null || Friend is not { } friend)
        {
            return;
        }

        // Only a confirmed and successful removal clears the page and goes back. A cancelled
        // dialog or a failed call leaves the friend shown.
        if (await _friends.RemoveFriendAsync(friend, cancellationToken))
        {
            Friend = null;
            Fill();
            await BackAsync();
        }
    }

    [RelayCommand]
    private Task WriteMessageAsync()
    {
        if (_friends is null || Friend is not { } friend)
        {
            return Task.CompletedTask;
        }

        return _friends.OpenChatPageAsync(friend);
    }

    partial void OnFriendChanged(FriendItemViewModel? value)
    {
        OnPropertyChanged(nameof(BreadcrumbTitle));
        OnPropertyChanged(nameof(HasFriend));
        OnPropertyChanged(nameof(IsFriendMissing));
        Title = value?.DisplayName ?? Loc.T("Друг");
    }
}
