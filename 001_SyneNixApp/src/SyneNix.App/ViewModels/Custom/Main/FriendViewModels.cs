/*
 * View models for the friends screen rows: friends, friend requests, chat messages, shared builds
 * and server invites. Each one copies display fields from a social model when it is built. Its
 * command calls a delegate from the owner and passes the row itself, so the owner does the real
 * work. State that changes is held in generated observable properties. Their change hooks raise
 * notifications for the computed flags and texts that read them.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Servers;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class FriendItemViewModel : ObservableObject
{
    /// <summary>
    /// Called by OpenChatCommand with this row. The owner decides what opening a chat means.
    /// </summary>
    private readonly Func<FriendItemViewModel, Task> openChat;

    public FriendItemViewModel(SocialFriend friend, int unreadCount, Func<FriendItemViewModel, Task> openChat)
    {
        this.openChat = openChat;
        PlayerId = friend.PlayerId;
        Since = friend.Since;

        DisplayName = friend.DisplayName;
        // Takes the first character and upper-cases it with invariant culture, so "alex" becomes
        // "A". An empty name gives "?".
        Initial = friend.DisplayName.Length > 0 ? friend.DisplayName[..1].ToUpperInvariant() : "?";
        SinceText = Loc.F("В друзьях с {0:dd.MM.yyyy}", friend.Since.ToLocalTime());
        // Writes the backing field directly, so no change notification is raised during
        // construction.
        _unreadCount = unreadCount;
    }

    public Guid PlayerId { get; }
    public DateTimeOffset Since { get; }
    public string DisplayName { get; }
    public string Initial { get; }
    public string SinceText { get; }

    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private FriendStatus _status;

    [ObservableProperty]
    private string? _serverName;

    /// <summary>
    /// Every status except Offline counts as online, Playing included.
    /// </summary>
    public bool IsOnline => Status != FriendStatus.Offline;
    public bool IsPlaying => Status == FriendStatus.Playing;

    /// <summary>
    /// Playing with a known server name shows that name. Playing without one falls back to a plain
    /// text. Offline shows SinceText. Any other status shows the generic online text.
    /// </summary>
    public string StatusText => Status switch
    {
        FriendStatus.Playing when !string.IsNullOrEmpty(ServerName) => Loc.F("Играет на {0}", ServerName),
        FriendStatus.Playing => Loc.T("Играет"),
        FriendStatus.Offline => SinceText,
        _ => Loc.T("В сети")
    };

    public bool HasUnread => UnreadCount > 0;

    [RelayCommand]
    private Task OpenChatAsync() => openChat(this);

    /// <summary>
    /// HasUnread is computed, so it has to be raised by hand whenever UnreadCount changes. Without
    /// this hook, bindings to it would go stale.
    /// </summary>
    partial void OnUnreadCountChanged(int value) => OnPropertyChanged(nameof(HasUnread));

    /// <summary>
    /// IsOnline, IsPlaying and StatusText all read Status, so each is re-raised here.
    /// </summary>
    partial void OnStatusChanged(FriendStatus value)
    {
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// StatusText uses ServerName only when the status is Playing, but it is re-raised on every
    /// change.
    /// </summary>
    partial void OnServerNameChanged(string? value) => OnPropertyChanged(nameof(StatusText));
}

public partial class FriendRequestItemViewModel : ObservableObject
{
    private readonly Func<FriendRequestItemViewModel, Task> accept;
    private readonly Func<FriendRequestItemViewModel, Task> remove;

    public FriendRequestItemViewModel(SocialFriendRequest request, Func<FriendRequestItemViewModel, Task> accept, Func<FriendRequestItemViewModel, Task> remove)
    {
        this.accept = accept;
        this.remove = remove;
        PlayerId = request.PlayerId;
        DisplayName = request.DisplayName;
        // Any direction other than Incoming leaves IsIncoming false.
        IsIncoming = request.Direction == FriendRequestDirection.Incoming;
    }

    public Guid PlayerId { get; }
    public string DisplayName { get; }
    public bool IsIncoming { get; }

    [RelayCommand]
    private Task AcceptAsync() => accept(this);

    [RelayCommand]
    private Task RemoveAsync() => remove(this);
}

/// <summary>Одно сообщение в переписке с другом.</summary>
public sealed class ChatMessageItemViewModel
{
    public ChatMessageItemViewModel(SocialChatMessage message, bool isMine)
    {
        Id = message.Id;
        Body = message.Body;
        IsMine = isMine;
        // Compares the local date of the message with today's date. A message from today shows
        // only "HH:mm". An older one gets the day and month in front, so yesterday at 18:05 shows
        // its date followed by 18:05.
        TimeText = message.CreatedAt.ToLocalTime().Date == DateTime.Today
            ? message.CreatedAt.ToLocalTime().ToString("HH:mm")
            : message.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm");
    }

    public Guid Id { get; }
    public string Body { get; }
    public bool IsMine { get; }
    public bool IsTheirs => !IsMine;
    public string TimeText { get; }
}

public partial class SharedBuildItemViewModel : ObservableObject
{
    private readonly Func<SharedBuildItemViewModel, Task> install;

    public SharedBuildItemViewModel(SharedBuildInfo build, Func<SharedBuildItemViewModel, Task> install)
    {
        this.install = install;
        Build = build;
        Name = build.Name;
        FromText = Loc.F("от {0} · {1:dd.MM.yyyy}", build.OwnerDisplayName, build.CreatedAt.ToLocalTime());
        VersionText = Loc.F("{0} · {1} · файлов: {2}", InstanceItemViewModel.LoaderDisplay(build.Loader), build.MinecraftVersion, build.Files.Count);
        Code = build.DisplayCode;
        IsNew = build.IsNew;
        // Progress starts empty, so while installing the button shows the default text until
        // progress is reported.
        _progress = string.Empty;
    }

    public SharedBuildInfo Build { get; }
    public string Name { get; }
    public string FromText { get; }
    public string VersionText { get; }
    public string Code { get; }
    public bool IsNew { get; }

    [ObservableProperty]
    private bool _isInstalling;

    [ObservableProperty]
    private string _progress;

    /// <summary>
    /// While installing, a non-empty Progress replaces the button label. Otherwise the default
    /// installing text is shown.
    /// </summary>
    public string InstallButtonText => IsInstalling
        ? (string.IsNullOrEmpty(Progress) ? Loc.T("Устанавливаем…") : Progress)
        : Loc.T("Установить");

    /// <summary>
    /// Presses while IsInstalling is true do nothing. The command never sets IsInstalling itself,
    /// so the guard only works if someone else sets it.
    /// </summary>
    [RelayCommand]
    private Task InstallAsync()
        => IsInstalling ? Task.CompletedTask : install(this);

    partial void OnIsInstallingChanged(bool value) => OnPropertyChanged(nameof(InstallButtonText));
    partial void OnProgressChanged(string value) => OnPropertyChanged(nameof(InstallButtonText));
}

public partial class FriendServerItemViewModel : ObservableObject
{
    private readonly Func<FriendServerItemViewModel, Task> join;

    public FriendServerItemViewModel(FriendServerInvite invite, Func<FriendServerItemViewModel, Task> join)
    {
        this.join = join;
        Invite = invite;
        // Title joins the server name and the host name with a middle dot.
        Title = $"{invite.ServerName} · {invite.HostName}";
        Details = Loc.F("Minecraft {0} · {1} · до {2:HH:mm}", invite.MinecraftVersion, invite.Address, invite.ExpiresAt.ToLocalTime());
        _progress = string.Empty;
    }

    public FriendServerInvite Invite { get; }
    public string Title { get; }
    public string Details { get; }

    [ObservableProperty]
    private bool _isJoining;

    [ObservableProperty]
    private string _progress;

    public string JoinButtonText => IsJoining
        ? (string.IsNullOrEmpty(Progress) ? Loc.T("Запускаем…") : Progress)
        : Loc.T("Подключиться");

    /// <summary>
    /// Same guard as the install command: a press while IsJoining is true completes at once without
    /// calling join.
    /// </summary>
    [RelayCommand]
    private Task JoinAsync()
        => IsJoining ? Task.CompletedTask : join(this);

    /// <summary>
    /// JoinButtonText reads both IsJoining and Progress, so each change hook re-raises it.
    /// </summary>
    partial void OnIsJoiningChanged(bool value) => OnPropertyChanged(nameof(JoinButtonText));
    partial void OnProgressChanged(string value) => OnPropertyChanged(nameof(JoinButtonText));
}
