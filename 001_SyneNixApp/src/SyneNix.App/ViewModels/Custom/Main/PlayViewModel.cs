/*
 * Backs the main play page. It loads instance profiles into item view models, orders them, picks
 * the recent launches and the selected build, and, following the home layout, refreshes popular
 * servers, friends, favourite servers and downloads. Launches go through the launch service, and
 * any exit task they return is watched in the background. The watcher toggles the shared
 * `_running` set, which drives each item's IsRunning flag, the sound state and the busy checks.
 * Non-zero exits raise a per-instance crash counter that can be kept in a JSON file, and may lead
 * to a safe-mode relaunch dialog. The page also creates, renames, duplicates and deletes
 * instances, and edits the home block layout through a previewed editor list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Launching;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.Services.Sound;
using SyneNix.App.Services.Storage;
using SyneNix.App.Services.Theming;
using SyneNix.App.ViewModels.Components.Cards;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Components.Servers;
using SyneNix.App.ViewModels.Components.Shell;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Social;
using SyneNix.Core.Services.Sound;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services;
using SyneNix.Infrastructure.Services.Minecraft.Launching;
using SyneNix.Platform.Process;
using SyneNix.Presentation.Mvvm;
using SyneNix.Theming.Models;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class PlayViewModel : PageViewModelBase
{
    /// <summary>
    /// Recovered games that ran for less than this long are not credited with play time in
    /// WatchRecoveredAsync.
    /// </summary>
    private static readonly TimeSpan MinimumRecoveredSession = TimeSpan.FromSeconds(30);

    /// <summary>
    /// RefreshPopularAsync does not fetch the catalog again until this much time has passed since
    /// `_popularLoadedAt`.
    /// </summary>
    public static readonly TimeSpan PopularRefreshInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A crash after running longer than this, while the crash count is still below
    /// CrashesBeforeSafeMode, does not offer the safe-mode dialog. A first crash at 30 s gets the
    /// dialog; a first crash at 10 minutes does not.
    /// </summary>
    private static readonly TimeSpan CrashRightAfterStart = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Number of recent cards when the recent block's size is anything other than "S" or "M".
    /// </summary>
    public const int RecentLaunchLimit = 4;

    /// <summary>
    /// Upper bound on the friend cards shown on the main page, applied after sorting by unread
    /// count.
    /// </summary>
    public const int MainPageFriendLimit = 20;

    /// <summary>
    /// Value of the HomeLayout setting that switches the hero block to the selected-build view.
    /// ApplyHomeLayoutAsync compares it ignoring case.
    /// </summary>
    public const string SelectedBuildLayout = "SelectedBuild";

    /// <summary>
    /// Consecutive crash count at which the safe-mode dialog is offered even when the game ran
    /// longer than CrashRightAfterStart.
    /// </summary>
    public const int CrashesBeforeSafeMode = 2;

    /// <summary>
    /// Working copy of the home blocks while IsEditingHome is true. EditHome fills it, the move
    /// methods reorder it, and PreviewHome turns it into HomeLayout.
    /// </summary>
    public ObservableCollection<HomeBlockEditItem> HomeEditor { get; } = new ObservableCollection<HomeBlockEditItem>();

    /// <summary>
    /// Localized labels for the small, medium and large block sizes, offered to the home editor.
    /// </summary>
    public static IReadOnlyList<string> HomeBlockSizes { get; } = [Loc.T("Маленький"), Loc.T("Средний"), Loc.T("Большой")];

    /// <summary>
    /// Result of a single test launch. Message is set only for Failed outcomes.
    /// </summary>
    public sealed record TrialResult(TrialOutcome Outcome, string? Message);

    /// <summary>
    /// Worked means exit code 0. Crashed means a non-zero exit or a launch that ended with
    /// GAME_EXITED. Failed means the game could not be started or its exit could not be awaited.
    /// </summary>
    public enum TrialOutcome
    {
        Worked,
        Crashed,
        Failed
    }

    /// <summary>
    /// Runs one launch with the given safe options and waits here for the game to exit, instead of
    /// watching it in the background. Unlike PlayCoreAsync, it does not update the crash counter or
    /// show dialogs. It uses CancellationToken.None, so the caller cannot stop the wait.
    /// </summary>
    public async Task<TrialResult> RunTrialAsync(InstanceItemViewModel item, SafeLaunchOptions? safe)
    {
        if (_launcher is null)
        {
            return new TrialResult(TrialOutcome.Failed, Loc.T("Запуск игры недоступен."));
        }

        // Refuses while this build is launching or already tracked as running, so each build has
        // at most one tracked game.
        if (IsBuildBusy(item))
        {
            return new TrialResult(TrialOutcome.Failed, Loc.T("Игра этой сборки уже запущена — закройте её."));
        }

        // Each launcher progress step replaces the item's LaunchStatus text.
        var progress = new Progress<ServerConnectProgress>(step => item.LaunchStatus = step.Message);
        var result = await _launcher.LaunchSafeAsync(item.Id, safe, progress, CancellationToken.None);

        if (!result.Success)
        {
            // GAME_EXITED means the process ended during the launch itself. That is classed as a
            // crash with no message; every other failure keeps the launcher's message or a generic
            // one.
            return result.ErrorCode == "GAME_EXITED"
                ? new TrialResult(TrialOutcome.Crashed, null)
                : new TrialResult(TrialOutcome.Failed, result.Message ?? Loc.T("Не удалось запустить игру."));
        }

        // Without an exit task, the outcome cannot be classified.
        if (result.GameExit is null)
        {
            return new TrialResult(TrialOutcome.Failed, Loc.T("Не удалось дождаться завершения игры."));
        }

        // The build is marked running for the whole wait; the finally block clears the mark even
        // when awaiting the exit throws.
        SetRunning(item.Id, true);
        try
        {
            var exit = await result.GameExit;
            return new TrialResult(exit.ExitCode == 0 ? TrialOutcome.Worked : TrialOutcome.Crashed, null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return new TrialResult(TrialOutcome.Failed, error.Message);
        }
        finally
        {
            SetRunning(item.Id, false);
        }
    }

    /// <summary>
    /// Ids of instances with a live, tracked game process. It is changed only through SetRunning,
    /// and is read by IsBuildBusy, IsAnyGameActive, PlayCoreAsync, FilesUnavailableReasonAsync and
    /// the item rebuild in RefreshInstancesAsync.
    /// </summary>
    private readonly HashSet<Guid> _running = new();

    /// <summary>
    /// Catalog entries by server id, for both the popular list and the favourites.
    /// LaunchPopularAsync and PlayFavoriteAsync look servers up here, so a server can be played
    /// only after a refresh has stored it.
    /// </summary>
    private readonly Dictionary<string, ServerEntry> _popularEntries = new(StringComparer.Ordinal);

    /// <summary>
    /// Time of the last successful catalog fetch. MinValue makes the first RefreshPopularAsync call
    /// always fetch.
    /// </summary>
    private DateTimeOffset _popularLoadedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Banner addresses by server id, kept only for absolute http or https URLs from the latest
    /// catalog fetch. ApplyCatalogBanners uses them to give server instances a banner.
    /// </summary>
    private readonly Dictionary<string, Uri> _serverBanners = new(StringComparer.Ordinal);

    public ObservableCollection<InstanceItemViewModel> RecentLaunches { get; } = [];

    public AppearanceState Appearance { get; } = new AppearanceState();

    public ObservableCollection<FriendCardViewModel> FriendCards { get; } = [];

    public ObservableCollection<InstanceItemViewModel> Instances { get; } = [];

    public ObservableCollection<string> AvailableVersions { get; } = [];

    public ObservableCollection<ModGroupChoiceViewModel> ModGroupChoices { get; } = [];

    /// <summary>
    /// Not an observable property: OpenCreateAsync raises its change notification by hand after
    /// refilling ModGroupChoices.
    /// </summary>
    public bool HasModGroups => ModGroupChoices.Count > 0;

    /// <summary>
    /// Root of the installed game files, used by the install checks. When no paths were given it is
    /// null, and no build counts as installed.
    /// </summary>
    private readonly string? _gameDirectory;

    /// <summary>
    /// Consecutive crash count by instance id. A clean exit removes the entry. When crash memory is
    /// enabled, it is filled lazily from the crash file.
    /// </summary>
    private readonly Dictionary<Guid, int> _crashes = [];

    /// <summary>
    /// Loader choices indexed by NewInstanceLoaderIndex. CreateAsync passes the chosen name
    /// lower-cased, and "vanilla" skips both mod-choice steps.
    /// </summary>
    public static readonly IReadOnlyList<string> Loaders = ["Vanilla", "Fabric", "Quilt", "Forge", "NeoForge"];

    public ObservableCollection<FavoriteServerItem> FavoriteServers { get; } = [];

    public bool HasFavoriteServers
    {
        get => field;
        private set => SetProperty(ref field, value);
    }

    public string? StatusMessage
    {
        get => field;
        private set => SetProperty(ref field, value);
    }

    public bool HasSelectedBuild => SelectedBuild is not null;

    /// <summary>
    /// These services are nullable because the parameterless constructor leaves them all unset;
    /// every method checks the one it needs and returns early without it.
    /// </summary>
    private readonly IInstanceManagerService? _instances;
    private readonly IInstanceLaunchService? _launcher;
    private readonly IGameVersionService? _versions;
    private readonly IModGroupStore? _modGroups;
    private readonly IImageLoaderService? _imageLoader;
    private readonly GameSessionCoordinator? _sessions;
    private readonly ISocialService? _social;
    private readonly ISidebarNavigationService? _pages;
    private readonly ICatalogService? _catalog;
    private readonly IServerConnectService? _connect;
    private readonly ISettingsService? _settings;
    private readonly IDialogService? _dialogs;
    private readonly BuildModsService? _buildMods;
    private readonly BuildPageRequest? _buildPage;
    private readonly IInstanceBackupService? _backups;
    private readonly IRunningGameRegistry? _runningGames;
    private readonly SidebarPinService? _pins;
    /// <summary>
    /// Makes running-game recovery happen at most once per view model, however many refreshes
    /// follow.
    /// </summary>
    private bool _runningGamesRecovered;
    private readonly SoundNotifier? _sounds;
    /// <summary>
    /// Path of the JSON crash counter file under the app root, or null when no paths were supplied.
    /// </summary>
    private readonly string? _crashFile;
    /// <summary>
    /// Set on the first real load attempt, even if reading fails, so the file is read at most once.
    /// </summary>
    private bool _crashesLoaded;
    private readonly IThemeService? _themes;
    private readonly IFavoriteServerStore? _favorites;

    /// <summary>
    /// The first six services are required; the others are optional and turn the matching features
    /// off when absent. The constructor also registers this page as the opener for build pins and
    /// as the launch handler for the popular server list.
    /// </summary>
    public PlayViewModel(
        IInstanceManagerService instances,
        IInstanceLaunchService launcher,
        IGameVersionService versions,
        IModGroupStore modGroups,
        IImageLoaderService imageLoader,
        GameSessionCoordinator sessions,
        ISocialService? social = null,
        ISidebarNavigationService? pages = null,
        ICatalogService? catalog = null,
        IServerConnectService? connect = null,
        AppearanceState? appearance = null,
        ISettingsService? settings = null,
        AppPaths? paths = null,
        IDialogService? dialogs = null,
        BuildPageRequest? buildPage = null,
        BuildModsService? buildMods = null,
        IInstanceBackupService? backups = null,
        IRunningGameRegistry? runningGames = null,
        SidebarPinService? pins = null,
        IThemeService? themes = null,
        IFavoriteServerStore? favorites = null,
        ShellActivityCenterViewModel? activity = null,
        SoundNotifier? sounds = null)
    {
        _sounds = sounds;
        _themes = themes;
        _favorites = favorites;
        Activity = activity;
        _runningGames = runningGames;
        _pins = pins;
        // Sidebar pins of kind Build open through OpenPinnedBuildAsync.
        pins?.RegisterOpener(SidebarPinKind.Build, OpenPinnedBuildAsync);
        _backups = backups;
        _buildMods = buildMods;
        _dialogs = dialogs;
        _buildPage = buildPage;
        _gameDirectory = paths?.GameDirectory;
        // The crash counters live next to the other data under the app root, as game-crashes.json.
        _crashFile = paths is null ? null : Path.Combine(paths.Root, "game-crashes.json");
        _catalog = catalog;
        _connect = connect;
        _settings = settings;
        // Uses the shared appearance state when one is injected; otherwise keeps a private one.
        Appearance = appearance ?? new AppearanceState();
        ServerPopularList = new ServerPopularListViewModel(imageLoader);
        // The popular list's play buttons call back into LaunchPopularAsync.
        ServerPopularList.SetLaunchHandler(LaunchPopularAsync);
        _social = social;
        _pages = pages;
        _instances = instances;
        _launcher = launcher;
        _versions = versions;
        _modGroups = modGroups;
        _imageLoader = imageLoader;
        _sessions = sessions;
    }

    /// <summary>
    /// With every service null and ServerPopularList unset, all the loading and command methods
    /// return without doing anything.
    /// </summary>
    public PlayViewModel()
    {
    }

    /// <summary>
    /// Null only with the parameterless constructor, in which case RefreshPopularAsync skips its
    /// work.
    /// </summary>
    [ObservableProperty]
    public partial ServerPopularListViewModel? ServerPopularList { get; protected set; }

    [ObservableProperty]
    public partial bool HasFriends { get; private set; }

    [ObservableProperty]
    public partial bool FriendsUnavailable { get; private set; }

    [ObservableProperty]
    public partial int IncomingRequestCount { get; private set; }

    /// <summary>
    /// Every change re-evaluates whether AddQuickFriendCommand can execute; see
    /// OnQuickFriendNicknameChanged.
    /// </summary>
    [ObservableProperty]
    public partial string QuickFriendNickname { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? QuickFriendMessage { get; private set; }

    [ObservableProperty]
    public partial bool QuickFriendIsError { get; private set; }

    [ObservableProperty]
    public partial string? PopularStatus { get; private set; }

    [ObservableProperty]
    public partial string TotalPlayTimeText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasInstances { get; private set; }

    [ObservableProperty]
    public partial bool HasRecentLaunches { get; private set; }

    [ObservableProperty]
    public partial bool IsCreateOpen { get; set; }

    [ObservableProperty]
    public partial string NewInstanceName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? NewInstanceVersion { get; set; }

    /// <summary>
    /// Index into Loaders. CreateAsync clamps it, so out-of-range values fall back to the first or
    /// last loader.
    /// </summary>
    [ObservableProperty]
    public partial int NewInstanceLoaderIndex { get; set; }

    [ObservableProperty]
    public partial bool IsSelectedBuildLayout { get; private set; }

    /// <summary>
    /// Each change recomputes the install state and status text, and moves the ErrorMessage
    /// subscription to the new item.
    /// </summary>
    [ObservableProperty]
    public partial InstanceItemViewModel? SelectedBuild { get; private set; }

    [ObservableProperty]
    public partial bool IsSelectedBuildInstalled { get; private set; }

    [ObservableProperty]
    public partial string SelectedBuildStatusText { get; private set; } = string.Empty;

    /// <summary>
    /// The layout currently shown: the saved one normally, or the live preview while editing. A
    /// change raises every Show* flag, RecentCardCount and HeroMinHeight.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<HomeBlock> HomeLayout { get; private set; } = HomeBlocks.Default;

    [ObservableProperty]
    public partial bool IsEditingHome { get; private set; }

    public ShellActivityCenterViewModel? Activity { get; }

    /// <summary>
    /// On the first call, asks the registry for games still running and starts an unawaited watcher
    /// for each. The flag is set before the await, so a second refresh arriving during recovery
    /// does not recover the same games twice.
    /// </summary>
    private async Task RecoverRunningGamesAsync(CancellationToken cancellationToken)
    {
        if (_runningGames is null || _runningGamesRecovered)
        {
            return;
        }

        _runningGamesRecovered = true;
        foreach (var game in await _runningGames.RecoverAsync(cancellationToken))
        {
            // Each watcher calls SetRunning synchronously before its first await, so the ids are
            // already in `_running` when RefreshInstancesAsync builds the items.
            _ = WatchRecoveredAsync(game);
        }
    }

    /// <summary>
    /// Marks the recovered game as running until its exit task ends. Any exception from that task
    /// is swallowed, so the flag is always cleared. Afterwards the session is credited as play
    /// time.
    /// </summary>
    private async Task WatchRecoveredAsync(RecoveredGame game)
    {
        SetRunning(game.InstanceId, true);
        try
        {
            await game.Exited;
        }
        catch (Exception)
        {
        }
        finally
        {
            SetRunning(game.InstanceId, false);
        }

        var now = DateTimeOffset.UtcNow;
        // Skips crediting when the start time is unknown (default) or the session was shorter than
        // 30 s. A game started 20 s ago adds nothing; one started 5 minutes ago adds 5 minutes.
        if (_instances is null || game.StartedUtc == default || now - game.StartedUtc < MinimumRecoveredSession)
        {
            return;
        }

        try
        {
            // The credited span runs from the recorded start to now. The refresh afterwards
            // updates the totals and the recent launches.
            await _instances.AddPlayTimeAsync(game.InstanceId, now - game.StartedUtc, now, CancellationToken.None);
            await RefreshInstancesAsync(CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The pin target must parse as a Guid and still match an existing profile; false tells the pin
    /// service the pin could not be opened. On success it requests the overview section and
    /// navigates to the build page.
    /// </summary>
    private async Task<bool> OpenPinnedBuildAsync(SidebarPin pin, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(pin.TargetId, out var id) || _instances is null || _buildPage is null || _pages is null)
        {
            return false;
        }

        var profiles = await _instances.GetProfilesAsync(cancellationToken);
        if (!profiles.Any(profile => profile.Instance.Id == id))
        {
            return false;
        }

        _buildPage.Set(id, "overview");
        return await _pages.NavigateAsync("build", cancellationToken);
    }

    /// <summary>
    /// The GameStarted sound is played only when going from zero running games to one, because the
    /// check runs before the id is added; a second game started alongside does not play it again.
    /// The sound notifier's IsGameRunning then mirrors whether any id is left.
    /// </summary>
    private void SetRunning(Guid instanceId, bool running)
    {
        if (running && _running.Count == 0)
        {
            _sounds?.Notify(SoundEvent.GameStarted);
        }

        if (running)
        {
            _running.Add(instanceId);
        }
        else
        {
            _running.Remove(instanceId);
        }

        if (_sounds is not null)
        {
            _sounds.IsGameRunning = _running.Count > 0;
        }

        // Updates every item with this id in place; items created later read the flag from
        // `_running` instead.
        foreach (var item in Instances.Where(item => item.Id == instanceId))
        {
            item.IsRunning = running;
        }
    }

    /// <summary>
    /// Also counts builds that are still launching. This property raises no change notification, so
    /// it must be read when needed.
    /// </summary>
    public bool IsAnyGameActive => _running.Count > 0 || Instances.Any(item => item.IsLaunching);

    public bool IsBuildBusy(InstanceItemViewModel item) => item.IsLaunching || _running.Contains(item.Id);

    public bool HasIncomingRequests => IncomingRequestCount > 0;

    /// <summary>
    /// Picks the Russian plural form by count: exactly 1 uses the singular, 2 to 4 the "few" form,
    /// and everything else the "many" form. For example, 3 gives the few form, while 0, 11 and 21
    /// give the many form.
    /// </summary>
    public string IncomingRequestsText => IncomingRequestCount switch
    {
        1 => Loc.T("1 заявка в друзья"),
        >= 2 and <= 4 => Loc.F("{0} заявки в друзья", IncomingRequestCount),
        _ => Loc.F("{0} заявок в друзья", IncomingRequestCount),
    };

    /// <summary>
    /// The button is enabled only with a social service and at least 3 characters after trimming; "
    /// ab " trims to 2 characters and stays disabled.
    /// </summary>
    private bool CanAddQuickFriend() => _social is not null && QuickFriendNickname.Trim().Length >= 3;

    /// <summary>
    /// Sends a friend request for the trimmed nickname. On success it clears the input and reports
    /// the nickname the service returned. A SocialException shows its own message, while network,
    /// IO and invalid-state errors go through UserFacingError. Any other exception propagates.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddQuickFriend))]
    private async Task AddQuickFriendAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
        {
            return;
        }

        // Clears the previous result before sending, so an old message is not left on screen
        // during the request.
        QuickFriendMessage = null;
        try
        {
            var nickname = await _social.SendRequestAsync(QuickFriendNickname.Trim(), cancellationToken);
            QuickFriendNickname = string.Empty;
            QuickFriendIsError = false;
            QuickFriendMessage = Loc.F("Заявка отправлена игроку {0}.", nickname);
        }
        catch (SocialException error)
        {
            QuickFriendIsError = true;
            QuickFriendMessage = error.Message;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException)
        {
            QuickFriendIsError = true;
            QuickFriendMessage = UserFacingError.Describe(error);
        }
    }

    /// <summary>
    /// Any non-empty ErrorMessage on the selected build counts as a problem.
    /// </summary>
    public bool HasSelectedBuildProblem => !string.IsNullOrEmpty(SelectedBuild?.ErrorMessage);

    /// <summary>
    /// Ready and download-needed exclude each other, and both are false while the build has a
    /// problem.
    /// </summary>
    public bool IsSelectedBuildReady => IsSelectedBuildInstalled && !HasSelectedBuildProblem;

    public bool IsSelectedBuildDownloadNeeded => !IsSelectedBuildInstalled && !HasSelectedBuildProblem;

    public string SelectedBuildBadgeText => BadgeText(IsSelectedBuildInstalled, HasSelectedBuildProblem, Loc.T("Готова к запуску"));

    /// <summary>
    /// A problem outranks the install state: installed=true with problem=true still yields the
    /// problem text. Otherwise the result is readyText when installed, or the download-needed text
    /// when not.
    /// </summary>
    public static string BadgeText(bool installed, bool problem, string readyText)
    {
        if (problem)
        {
            return Loc.T("Есть проблема");
        }

        return installed ? readyText : Loc.T("Нужна загрузка");
    }

    /// <summary>
    /// Only ErrorMessage changes on the selected build affect the badge. OnSelectedBuildChanged
    /// attaches and detaches this handler.
    /// </summary>
    private void OnSelectedBuildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InstanceItemViewModel.ErrorMessage))
        {
            NotifySelectedBuildBadge();
        }
    }

    /// <summary>
    /// These four properties are computed and have no backing field, so they are raised together
    /// whenever their inputs change.
    /// </summary>
    private void NotifySelectedBuildBadge()
    {
        OnPropertyChanged(nameof(HasSelectedBuildProblem));
        OnPropertyChanged(nameof(IsSelectedBuildReady));
        OnPropertyChanged(nameof(IsSelectedBuildDownloadNeeded));
        OnPropertyChanged(nameof(SelectedBuildBadgeText));
    }

    /// <summary>
    /// Returns false when the game directory is unknown.
    /// </summary>
    public bool IsBuildInstalled(InstanceItemViewModel item) =>
        _gameDirectory is not null && IsInstalled(item.Profile.Instance, _gameDirectory);

    public bool IsShowcaseLayout => !IsSelectedBuildLayout;

    /// <summary>
    /// Changing the selection only makes sense with two or more builds. ApplyHomeLayoutAsync raises
    /// this because the Instances collection is not observed here.
    /// </summary>
    public bool CanChangeSelectedBuild => Instances.Count > 1;

    [RelayCommand]
    private Task OpenSelectedBuildAsync()
    {
        var build = SelectedBuild;
        if (build is null)
        {
            return Task.CompletedTask;
        }

        return OpenBuildPageAsync(build, "overview");
    }

    /// <summary>
    /// The selection changes at once, even if saving it fails afterwards. The id is stored by
    /// loading the settings and saving a copy with HomeSelectedInstanceId replaced. IO and
    /// permission failures are reported on the chosen item.
    /// </summary>
    [RelayCommand]
    private async Task ChooseHomeBuildAsync(InstanceItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedBuild = item;
        if (_settings is null)
        {
            return;
        }

        try
        {
            var settings = await _settings.LoadAsync(CancellationToken.None);
            await _settings.SaveAsync(settings with { HomeSelectedInstanceId = item.Id.ToString() }, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            item.ReportError(Loc.T("Выбор сборки не сохранился: ") + StorageFailure.Describe(error, Loc.T("настройки")));
        }
    }

    /// <summary>
    /// Reads the layout mode and the remembered build id from settings. If the id is missing,
    /// unparseable or matches no instance, the first instance is used, which is the most recently
    /// played given the sort in RefreshInstancesAsync. With no instances the selection is null.
    /// Errors from loading settings propagate to the caller.
    /// </summary>
    private async Task ApplyHomeLayoutAsync(CancellationToken cancellationToken)
    {
        var settings = _settings is null ? null : await _settings.LoadAsync(cancellationToken);
        IsSelectedBuildLayout = string.Equals(settings?.HomeLayout, SelectedBuildLayout, StringComparison.OrdinalIgnoreCase);
        var chosen = Guid.TryParse(settings?.HomeSelectedInstanceId, out var id)
            ? Instances.FirstOrDefault(item => item.Id == id)
            : null;
        SelectedBuild = chosen ?? Instances.FirstOrDefault();
        OnPropertyChanged(nameof(CanChangeSelectedBuild));
    }

    /// <summary>
    /// Every build needs `versions/&lt;mc&gt;/&lt;mc&gt;.jar` under the game directory. Non-vanilla
    /// builds also need `versions/&lt;id&gt;/&lt;id&gt;.json` for their LaunchVersionId. A loader
    /// build whose LaunchVersionId is blank, or equal to the Minecraft version, counts as not
    /// installed.
    /// </summary>
    public static bool IsInstalled(GameInstance instance, string gameDirectory)
    {
        var versions = Path.Combine(gameDirectory, "versions");
        if (!File.Exists(Path.Combine(versions, instance.MinecraftVersion, instance.MinecraftVersion + ".jar")))
        {
            return false;
        }

        if (IsVanilla(instance.Loader))
        {
            return true;
        }

        var launchVersion = instance.LaunchVersionId;
        return !string.IsNullOrWhiteSpace(launchVersion)
            && !string.Equals(launchVersion, instance.MinecraftVersion, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(versions, launchVersion, launchVersion + ".json"));
    }

    /// <summary>
    /// A null or blank loader counts as vanilla, as does "vanilla" in any case with surrounding
    /// spaces.
    /// </summary>
    private static bool IsVanilla(string? loader) =>
        string.IsNullOrWhiteSpace(loader) || string.Equals(loader.Trim(), "vanilla", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only IO, permission and JSON errors are turned into ErrorMessage; any other exception
    /// propagates.
    /// </summary>
    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshAsync(cancellationToken);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorMessage = Loc.T("Не удалось прочитать список сборок: ") + error.Message;
        }
    }

    /// <summary>
    /// Same error handling as ActivateAsync, but it reloads only the instance list, without popular
    /// servers, friends, favourites or downloads.
    /// </summary>
    public async Task ActivateInstancesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshInstancesAsync(cancellationToken);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorMessage = Loc.T("Не удалось прочитать список сборок: ") + error.Message;
        }
    }

    /// <summary>
    /// The layout is loaded first so the Show* flags reflect the saved layout. Instances are
    /// refreshed next, because layout selection and banners depend on them. The popular-server
    /// fetch is started without awaiting, overlaps the friends, favourites and downloads refreshes,
    /// and is awaited last.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        LoadHomeLayout();
        await RefreshInstancesAsync(cancellationToken);
        var popular = RefreshPopularAsync(cancellationToken);
        if (ShowFriends)
        {
            await RefreshFriendsAsync(cancellationToken);
        }

        if (ShowFavorites)
        {
            await RefreshFavoritesAsync(cancellationToken);
        }

        if (ShowDownloads && Activity is not null)
        {
            await Activity.RefreshDownloadsAsync(cancellationToken);
        }

        await popular;
    }

    /// <summary>
    /// Throttled by PopularRefreshInterval. When the fetch fails, it returns without touching
    /// `_popularLoadedAt` or the current list, so the next refresh tries again and the old servers
    /// stay shown.
    /// </summary>
    private async Task RefreshPopularAsync(CancellationToken cancellationToken)
    {
        if (_catalog is null || ServerPopularList is null || DateTimeOffset.UtcNow - _popularLoadedAt < PopularRefreshInterval)
        {
            return;
        }

        IReadOnlyList<ServerEntry> servers;
        try
        {
            servers = await _catalog.GetServersAsync(cancellationToken);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return;
        }

        // The timestamp is stamped only after a successful fetch.
        _popularLoadedAt = DateTimeOffset.UtcNow;
        _serverBanners.Clear();
        foreach (var server in servers)
        {
            if (Uri.TryCreate(server.BannerUrl, UriKind.Absolute, out var banner) && banner.Scheme is "https" or "http")
            {
                _serverBanners[server.Id] = banner;
            }
        }

        // Gives the new banners to server instances that have none yet.
        ApplyCatalogBanners(cancellationToken);
        // Resets the lookup map; RefreshFavoritesAsync adds favourite entries back with TryAdd
        // afterwards.
        _popularEntries.Clear();
        ServerPopularList.ClearServers();
        // Online servers come first, then higher player counts, and at most five are kept. For
        // example, A (online, 50), B (offline, 100) and C (online, 80) are shown as C, A, B.
        foreach (var server in servers.OrderByDescending(item => item.IsOnline).ThenByDescending(item => item.Online).Take(5))
        {
            _popularEntries[server.Id] = server;
            // The first tag that names a known loader or server type becomes the label; with none,
            // the label is "Minecraft".
            var loader = server.Tags.FirstOrDefault(tag => tag is "Fabric" or "Forge" or "NeoForge" or "Quilt" or "Paper" or "Vanilla") ?? "Minecraft";
            // Offline servers say so. Online servers with slots > 0 show "players X of Y"; without
            // slots they show the count alone.
            var players = !server.IsOnline
                ? Loc.T("Не в сети")
                : server.Slots > 0
                    ? Loc.F("Игроков: {0} из {1}", server.Online, server.Slots)
                    : Loc.F("Игроков: {0}", server.Online);
            var ping = server.PingMilliseconds is int milliseconds ? Loc.F("{0} мс", milliseconds) : string.Empty;
            var element = ServerPopularList.AddServer(
                server.Id,
                server.Name,
                string.IsNullOrWhiteSpace(server.Description) ? Loc.T("Сервер сообщества CalbeTia.") : server.Description,
                server.Version,
                loader,
                players,
                ping,
                server.IsOnline && server.Game is not null && _connect is not null,
                false,
                Loc.T("Играть"));
            if (Uri.TryCreate(server.BannerUrl, UriKind.Absolute, out var bannerUri))
            {
                // The banner load is started without awaiting, so the list fills before the images
                // arrive.
                _ = element.LoadBannerAsync(bannerUri, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Ignores elements whose id is not in `_popularEntries`. Connection progress is shown on the
    /// element, and a failed connect puts its message in PopularStatus. The finally block clears
    /// the element's status even when ConnectAsync throws.
    /// </summary>
    private async Task LaunchPopularAsync(ServerPopularElementViewModel element, CancellationToken cancellationToken)
    {
        if (_connect is null || !_popularEntries.TryGetValue(element.Id, out var server))
        {
            return;
        }

        PopularStatus = null;
        var progress = new Progress<ServerConnectProgress>(step => element.ReportLaunchStatus(step.Message));
        try
        {
            var result = await _connect.ConnectAsync(server.Id, progress, cancellationToken);
            if (!result.Success)
            {
                PopularStatus = result.Message ?? Loc.T("Подключиться не получилось.");
                return;
            }

            if (_sessions is not null && result.GameExit is not null)
            {
                // Session tracking runs unawaited; TrackAsync refreshes the whole page once the
                // session is attached.
                _ = TrackAsync(server.Name, result);
            }
        }
        finally
        {
            element.ReportLaunchStatus(null);
        }
    }

    [RelayCommand]
    private Task OpenBuildsAsync(CancellationToken cancellationToken) =>
        _pages?.NavigateAsync("builds", cancellationToken) ?? Task.CompletedTask;

    [RelayCommand]
    private Task OpenServersAsync(CancellationToken cancellationToken) =>
        _pages?.NavigateAsync("servers", cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Rebuilds all item view models from the stored profiles. Builds are ordered by last played,
    /// newest first, with never-played builds last, then by name. Error messages already shown on
    /// old items carry over by id, but a root-folder problem takes priority over them. The method
    /// then updates the totals, recent launches, banners and selection.
    /// </summary>
    private async Task RefreshInstancesAsync(CancellationToken cancellationToken)
    {
        if (_instances is null)
        {
            return;
        }

        var profiles = await _instances.GetProfilesAsync(cancellationToken);
        await RecoverRunningGamesAsync(cancellationToken);
        // Errors are snapshotted by id before Clear discards the old item objects.
        var errors = Instances
            .Where(item => !string.IsNullOrEmpty(item.ErrorMessage))
            .ToDictionary(item => item.Id, item => item.ErrorMessage!);
        Instances.Clear();
        foreach (var profile in profiles
            .OrderByDescending(item => item.Instance.LastPlayedAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(item => item.Instance.Name))
        {
            var item = new InstanceItemViewModel(
                profile,
                PlayInstanceAsync,
                DeleteInstanceAsync,
                SaveInstanceSettingsAsync,
                OpenInstanceFolderAsync,
                RenameInstanceAsync,
                DuplicateInstanceAsync,
                OpenBuildPageAsync);
            // Root status is queried for each profile one after another. A non-null description
            // means the folder has a problem, and it replaces any carried-over error.
            var rootProblem = (await _instances.GetRootStatusAsync(profile.Instance.Id, cancellationToken)).Describe();
            if (rootProblem is not null)
            {
                item.ReportError(rootProblem);
            }
            else if (errors.TryGetValue(profile.Instance.Id, out var error))
            {
                item.ReportError(error);
            }

            item.IsRunning = _running.Contains(item.Id);
            Instances.Add(item);
        }

        HasInstances = Instances.Count > 0;
        // The total is the sum of TotalPlayMinutes across all profiles, formatted by the item
        // type.
        TotalPlayTimeText = Loc.T("Всего в игре: ") + InstanceItemViewModel.FormatMinutes(profiles.Sum(item => item.Instance.TotalPlayMinutes));
        RecentLaunches.Clear();
        // Only builds that have been played count, newest first, capped by RecentCardCount. With
        // the recent block at size "S" and five played builds, two cards are shown.
        foreach (var item in Instances
            .Where(item => item.Profile.Instance.LastPlayedAtUtc.HasValue)
            .OrderByDescending(item => item.Profile.Instance.LastPlayedAtUtc)
            .Take(RecentCardCount))
        {
            RecentLaunches.Add(item);
        }

        HasRecentLaunches = RecentLaunches.Count > 0;
        // The new items start without banners, so matching catalog banners are applied again.
        ApplyCatalogBanners(cancellationToken);
        // The selection has to be re-resolved because the previously selected item object is no
        // longer in Instances.
        await ApplyHomeLayoutAsync(cancellationToken);
    }

    /// <summary>
    /// Links server instances to catalog banners through their folder name. A folder ending in
    /// "ft-server-abc/" loses the trailing slash, and "abc" is looked up in `_serverBanners`. Items
    /// that already have a banner are skipped. Nothing happens before the first successful catalog
    /// fetch.
    /// </summary>
    private void ApplyCatalogBanners(CancellationToken cancellationToken)
    {
        if (_imageLoader is null || _serverBanners.Count == 0)
        {
            return;
        }

        foreach (var item in Instances.Where(item => item.IsServerInstance && item.CatalogBanner is null))
        {
            var folder = Path.GetFileName(item.Profile.Instance.Directory.TrimEnd('/', '\\'));
            if (folder.StartsWith("ft-server-", StringComparison.OrdinalIgnoreCase)
                && _serverBanners.TryGetValue(folder.Substring("ft-server-".Length), out var banner))
            {
                _ = LoadCatalogBannerAsync(item, banner, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Loads the banner at width 640 with memory and disk caching. On failure the banner stays
    /// null, so a later ApplyCatalogBanners call tries again. Cancellation is swallowed because the
    /// load runs unawaited.
    /// </summary>
    private async Task LoadCatalogBannerAsync(InstanceItemViewModel item, Uri banner, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _imageLoader!.LoadAsync(
                new ImageLoadRequest(banner, 640, null, ImageCachePolicy.MemoryAndDisk, BitmapInterpolationMode.HighQuality, null, true, false),
                cancellationToken);
            if (result.IsSuccess && result.Image is not null)
            {
                item.CatalogBanner = result.Image;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Makes three service calls in turn: friends, unread chats and friend requests. Only incoming
    /// requests are counted. A SocialException clears the cards and marks friends as unavailable;
    /// other exceptions propagate. HasFriends is recomputed in the finally block whatever the
    /// outcome.
    /// </summary>
    private async Task RefreshFriendsAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
        {
            return;
        }

        try
        {
            var friends = await _social.GetFriendsAsync(cancellationToken);
            var unreadChats = await _social.GetUnreadChatsAsync(cancellationToken);
            var unread = unreadChats.ToDictionary(item => item.FriendPlayerId, item => item.UnreadCount);
            var requests = await _social.GetRequestsAsync(cancellationToken);
            IncomingRequestCount = requests.Count(item => item.Direction == FriendRequestDirection.Incoming);
            FriendCards.Clear();
            FriendsUnavailable = false;
            // Friends with unread messages come first, then the rest by display name, cut to
            // MainPageFriendLimit. A friend with 3 unread is listed before one with 0, whatever
            // their names.
            foreach (var friend in friends
                .OrderByDescending(item => unread.GetValueOrDefault(item.PlayerId))
                .ThenBy(item => item.DisplayName)
                .Take(MainPageFriendLimit))
            {
                var count = unread.GetValueOrDefault(friend.PlayerId);
                FriendCards.Add(new FriendCardViewModel
                {
                    DisplayName = friend.DisplayName,
                    PresenceText = count > 0
                        ? Loc.F("Новых сообщений: {0}", count)
                        : Loc.F("В друзьях с {0:dd.MM.yyyy}", friend.Since.ToLocalTime()),
                    Open = () => OpenFriendsAsync(CancellationToken.None)
                });
            }
        }
        catch (SocialException)
        {
            FriendCards.Clear();
            FriendsUnavailable = true;
        }
        finally
        {
            HasFriends = FriendCards.Count > 0;
        }
    }

    [RelayCommand]
    private Task OpenFriendsAsync(CancellationToken cancellationToken) =>
        _pages?.NavigateAsync("friends", cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Opens the creation form and clears the old error. Mod group choices are rebuilt on every
    /// open, leaving out the build's own groups. Minecraft versions are fetched only while the list
    /// is empty, keeping releases only, newest first. A failed fetch leaves the list empty, so the
    /// next open retries.
    /// </summary>
    [RelayCommand]
    private async Task OpenCreateAsync(CancellationToken cancellationToken)
    {
        IsCreateOpen = true;
        ErrorMessage = null;
        if (_modGroups is not null)
        {
            ModGroupChoices.Clear();
            var groups = await _modGroups.GetGroupsAsync(cancellationToken);
            foreach (var group in groups.Where(group => !BuildModsService.IsOwnGroup(group)))
            {
                ModGroupChoices.Add(new ModGroupChoiceViewModel(group.Id, $"{group.Name} ({group.Entries.Count})"));
            }

            OnPropertyChanged(nameof(HasModGroups));
        }

        if (_versions is not null && AvailableVersions.Count == 0)
        {
            try
            {
                var versions = await _versions.GetAvailableVersionsAsync(cancellationToken);
                foreach (var version in versions
                    .Where(item => item.Type == "release")
                    .OrderByDescending(item => item.ReleaseTime)
                    .Select(item => item.Id))
                {
                    AvailableVersions.Add(version);
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                ErrorMessage = Loc.T("Не удалось получить список версий Minecraft. Проверьте подключение.");
            }

            // Defaults to the newest release only when no version has been chosen yet.
            NewInstanceVersion ??= AvailableVersions.FirstOrDefault();
        }
    }

    [RelayCommand]
    private void CancelCreate()
    {
        IsCreateOpen = false;
    }

    /// <summary>
    /// Checks run in order: name, then version, then the build limits. Next come the package-mod
    /// and optimization-mod choices; backing out of either dialog stops creation and leaves the
    /// form open. After the instance is created, package mods are added one at a time and the
    /// optimization mods in one batch, each call returning the updated profile. Finally the form
    /// closes, the status is composed and the page refreshes.
    /// </summary>
    [RelayCommand]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        if (_instances is null)
        {
            return;
        }

        var name = NewInstanceName.Trim();
        var nameProblem = NameProblem(name, null);
        if (nameProblem is not null)
        {
            ErrorMessage = nameProblem;
            return;
        }

        if (string.IsNullOrWhiteSpace(NewInstanceVersion))
        {
            ErrorMessage = Loc.T("Выберите версию Minecraft.");
            return;
        }

        var limitProblem = await CheckBuildLimitsAsync(cancellationToken);
        if (limitProblem is not null)
        {
            ErrorMessage = limitProblem;
            return;
        }

        ErrorMessage = null;
        // Every one of the eleven runtime overrides is left unset for a new build.
        var runtime = new InstanceRuntimeSettings(null, null, null, null, null, null, null, null, null, null, null);
        // Selected mod group ids, passed as strings to both the create request and the
        // optimization check.
        var groups = ModGroupChoices.Where(choice => choice.IsSelected).Select(choice => choice.Id.ToString()).ToArray();
        // The index is clamped to the list: 7 becomes 4 ("neoforge") and -1 becomes 0 ("vanilla").
        var loader = Loaders[Math.Clamp(NewInstanceLoaderIndex, 0, Loaders.Count - 1)].ToLowerInvariant();
        var packageMods = await ChoosePackageModsAsync(NewInstanceVersion, loader, cancellationToken);
        if (packageMods is null)
        {
            return;
        }

        // The optimization check is told about both the chosen package mods and the entries of the
        // selected groups, as mods already present.
        var (optimizationMods, optimizationNote) = await ChooseOptimizationModsAsync(NewInstanceVersion, loader, groups, packageMods, cancellationToken);
        if (optimizationMods is null)
        {
            return;
        }

        try
        {
            var profile = await _instances.CreateAsync(new CreateInstanceRequest(name, NewInstanceVersion, loader, null, runtime, groups), cancellationToken);
            if (_buildMods is not null)
            {
                foreach (var mod in packageMods)
                {
                    profile = await _buildMods.AddAsync(profile, mod, cancellationToken);
                }

                if (optimizationMods.Count > 0)
                {
                    profile = await _buildMods.AddOptimizationAsync(profile, optimizationMods, cancellationToken);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // InvalidOperationException gets the "build folder unavailable, try again" text; IO
            // and permission errors get the "no access to the data folder or disk full" text.
            ErrorMessage = error is InvalidOperationException
                ? Loc.T("Не удалось создать сборку: папка для неё недоступна. Повторите.")
                : Loc.T("Не удалось создать папку сборки: нет доступа к папке данных лаунчера или диск заполнен.");
            return;
        }

        IsCreateOpen = false;
        NewInstanceName = string.Empty;
        // For example, 2 package mods and 3 optimization mods give the created-with-2-package-mods
        // text, followed by the 3-optimization-mods text. With no optimization mods, any note from
        // the optimization step is appended instead.
        StatusMessage = packageMods.Count == 0
            ? Loc.F("Сборка «{0}» создана.", name)
            : Loc.F("Сборка «{0}» создана, из пакета клиентских модов добавлено: {1}. Они скачаются при первом запуске.", name, packageMods.Count);
        if (optimizationMods.Count > 0)
        {
            StatusMessage = StatusMessage + " " + Loc.F("Моды оптимизации: {0}, скачаются при первом запуске.", optimizationMods.Count);
        }
        else if (optimizationNote is not null)
        {
            StatusMessage = StatusMessage + " " + optimizationNote;
        }

        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Returns (empty, null) when the step is skipped, (null, null) when the user goes back, and
    /// (empty, note) when nothing fits. It offers mods only when the client-mods mode is not "off"
    /// and the effective performance tier is Low.
    /// </summary>
    private async Task<(IReadOnlyList<ModGroupEntry>? Mods, string? Note)> ChooseOptimizationModsAsync(
        string version,
        string loader,
        IReadOnlyList<string> groupIds,
        IReadOnlyList<ModGroupEntry> packageMods,
        CancellationToken cancellationToken)
    {
        if (_buildMods is null || _settings is null || _dialogs is null || loader == "vanilla")
        {
            return (Array.Empty<ModGroupEntry>(), null);
        }

        var settings = await _settings.LoadAsync(cancellationToken);
        if (string.Equals(settings.ClientModsMode?.Trim(), "off", StringComparison.OrdinalIgnoreCase)
            || PerformanceTiers.Effective(settings.PerformanceProfile, null) != PerformanceTier.Low)
        {
            return (Array.Empty<ModGroupEntry>(), null);
        }

        var existing = new List<ModGroupEntry>(packageMods);
        if (_modGroups is not null && groupIds.Count > 0)
        {
            var groups = await _modGroups.GetGroupsAsync(cancellationToken);
            existing.AddRange(groups
                .Where(group => groupIds.Contains(group.Id.ToString()))
                .SelectMany(group => group.Entries));
        }

        // The status text covers the catalog check, which may take a while, and is cleared right
        // afterwards.
        StatusMessage = Loc.T("Проверяем, какие моды подходят этой сборке…");
        var candidates = await _buildMods.CheckOptimizationAsync(version, loader, null, existing, cancellationToken);
        StatusMessage = null;
        // Every candidate has a reason, so none is usable. All is also true for an empty list, so
        // no candidates at all produces the same note.
        if (candidates.All(candidate => candidate.Reason is not null))
        {
            return (Array.Empty<ModGroupEntry>(), Loc.T("Моды оптимизации не добавлены: для этой версии ничего не подошло или нет связи с каталогом."));
        }

        // Each candidate becomes a check keyed by project id, carrying its purpose, reason and
        // default selection.
        var result = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Добавить оптимизацию в новую сборку?"),
            Message = Loc.F(
                "Этот компьютер определён как слабый. Эти моды прибавят FPS и сэкономят память в {0} {1}; они скачаются с Modrinth при первом запуске. Снимите отметки, если они не нужны.",
                InstanceItemViewModel.LoaderDisplay(loader),
                version),
            Checks = candidates
                .Select(candidate => new DialogCheck(candidate.Entry.ProjectId, candidate.Entry.Name, candidate.Purpose, candidate.Reason, candidate.SelectedByDefault))
                .ToArray(),
            ConfirmText = Loc.T("Создать сборку"),
            CancelText = Loc.T("Назад")
        }, cancellationToken);
        if (!result.Confirmed)
        {
            return (null, null);
        }

        // A null CheckedIds is treated as nothing checked; only the checked candidates' entries
        // are returned.
        var chosen = result.CheckedIds ?? Array.Empty<string>();
        return (candidates.Where(candidate => chosen.Contains(candidate.Entry.ProjectId)).Select(candidate => candidate.Entry).ToArray(), null);
    }

    /// <summary>
    /// Suggests mods from the user's client package only when the mode is "suggest" or "auto" and
    /// CheckClientModsOnCreate is on. The result is null only when the dialog is cancelled; an
    /// empty list means nothing to add.
    /// </summary>
    private async Task<IReadOnlyList<ModGroupEntry>?> ChoosePackageModsAsync(string version, string loader, CancellationToken cancellationToken)
    {
        if (_buildMods is null || _settings is null || loader == "vanilla")
        {
            return Array.Empty<ModGroupEntry>();
        }

        var settings = await _settings.LoadAsync(cancellationToken);
        var mode = settings.ClientModsMode?.Trim().ToLowerInvariant();
        if (mode is not ("suggest" or "auto") || !settings.CheckClientModsOnCreate)
        {
            return Array.Empty<ModGroupEntry>();
        }

        var checks = await _buildMods.CheckPackageAsync(version, loader, Path.GetTempPath(), true, cancellationToken);
        if (checks.Count == 0)
        {
            return Array.Empty<ModGroupEntry>();
        }

        // In "auto" mode, or without a dialog service, every entry without a reason is taken with
        // no prompt.
        if (mode == "auto" || _dialogs is null)
        {
            return checks.Where(check => check.Reason is null).Select(check => check.Entry).ToArray();
        }

        // All checks start checked; a reason, when present, is passed along with the check.
        var result = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Добавить моды из вашего пакета?"),
            Message = Loc.F(
                "Проверено, какие моды пакета есть для {0} {1}. Отмеченные добавятся в сборку и скачаются при её первом запуске.",
                InstanceItemViewModel.LoaderDisplay(loader),
                version),
            Checks = checks
                .Select(check => new DialogCheck(check.Entry.ProjectId, check.Entry.Name, null, check.Reason, true))
                .ToArray(),
            ConfirmText = Loc.T("Создать сборку"),
            CancelText = Loc.T("Назад")
        }, cancellationToken);
        if (!result.Confirmed)
        {
            return null;
        }

        var chosen = result.CheckedIds ?? Array.Empty<string>();
        return checks.Where(check => chosen.Contains(check.Entry.ProjectId)).Select(check => check.Entry).ToArray();
    }

    /// <summary>
    /// Returns a message when a limit blocks a new build, or null otherwise. A limit of 0 disables
    /// that check. With MaxInstanceCount 5 and 5 builds, creation is blocked.
    /// </summary>
    private async Task<string?> CheckBuildLimitsAsync(CancellationToken cancellationToken)
    {
        if (_settings is null)
        {
            return null;
        }

        var settings = await _settings.LoadAsync(cancellationToken);
        if (settings.MaxInstanceCount > 0 && Instances.Count >= settings.MaxInstanceCount)
        {
            return Loc.F("Достигнут лимит сборок ({0}). Удалите ненужную сборку или поднимите лимит в «Настройки» → «Загрузки и хранилище».", settings.MaxInstanceCount);
        }

        if (settings.InstancesStorageLimitGb > 0)
        {
            // The folder sizes are summed on a worker thread, so walking large folders does not
            // block the caller.
            var used = await Task.Run(
                () => StorageUsage.DirectorySize(Instances.Select(item => item.Profile.Instance.Directory)),
                cancellationToken);
            // The long literals keep the product from overflowing int; a 10 GB limit becomes 10 ×
            // 1024³ = 10,737,418,240 bytes, and usage equal to or above that blocks creation.
            long limit = settings.InstancesStorageLimitGb * 1024L * 1024L * 1024L;
            if (used >= limit)
            {
                return Loc.F("Сборки уже занимают {0} из {1} ГБ. ", StorageUsage.Format(used), settings.InstancesStorageLimitGb)
                    + Loc.T("Освободите место или поднимите лимит в «Настройки» → «Загрузки и хранилище».");
            }
        }

        return null;
    }

    private Task PlayInstanceAsync(InstanceItemViewModel item, CancellationToken cancellationToken) =>
        PlayCoreAsync(item, null, cancellationToken);

    /// <summary>
    /// Starts a normal launch when safe is null, or a safe launch otherwise. It refuses builds
    /// already in `_running`. Failures are reported on the item, and a GAME_EXITED failure is also
    /// counted as a crash. On success the exit is watched in the background and, when a session
    /// coordinator exists, the session is tracked.
    /// </summary>
    private async Task PlayCoreAsync(InstanceItemViewModel item, SafeLaunchOptions? safe, CancellationToken cancellationToken)
    {
        if (_launcher is null)
        {
            return;
        }

        if (_running.Contains(item.Id))
        {
            item.ReportError(Loc.T("Игра этой сборки уже запущена. Закройте её, чтобы запустить снова."));
            return;
        }

        var progress = new Progress<ServerConnectProgress>(step => item.LaunchStatus = step.Message);
        var result = safe is null
            ? await _launcher.LaunchAsync(item.Id, progress, cancellationToken)
            : await _launcher.LaunchSafeAsync(item.Id, safe, progress, cancellationToken);
        if (!result.Success)
        {
            // The launcher's message gets a hint on where to look for the cause in the build
            // checks.
            item.ReportError((result.Message ?? Loc.T("Не удалось запустить игру.")) + " " + Loc.T("Причину можно найти: «Открыть сборку» → «Проверка сборки»."));
            if (result.ErrorCode == "GAME_EXITED")
            {
                // Passes a null exit, so the crash handler cannot take its ran-long-enough
                // shortcut and may offer the dialog even on a first crash.
                await OnGameCrashedAsync(item, null, safe is not null);
            }

            return;
        }

        if (result.GameExit is not null)
        {
            // Runs unawaited; SetRunning inside it marks the build before its first await.
            _ = WatchRunningAsync(item, result.GameExit, safe is not null);
        }

        if (_sessions is not null && result.GameExit is not null)
        {
            _ = TrackAsync(item.Name, result);
        }
    }

    /// <summary>
    /// Holds the running mark until the exit task ends. If that task throws, exit stays null and
    /// the crash counter is left alone. A zero exit code removes the build's consecutive count,
    /// saving only when there was one to remove. A non-zero code goes to OnGameCrashedAsync.
    /// </summary>
    private async Task WatchRunningAsync(InstanceItemViewModel item, Task<GameProcessResult> gameExit, bool safe)
    {
        SetRunning(item.Id, true);
        GameProcessResult? exit = null;
        try
        {
            exit = await gameExit;
        }
        catch (Exception)
        {
        }
        finally
        {
            SetRunning(item.Id, false);
        }

        if (exit is not null && exit.ExitCode == 0)
        {
            await LoadCrashesAsync();
            if (_crashes.Remove(item.Id))
            {
                await SaveCrashesAsync();
            }
        }
        else if (exit is not null)
        {
            await OnGameCrashedAsync(item, exit, safe);
        }
    }

    /// <summary>
    /// Loads the file only when crash memory is enabled. While it is disabled, the flag stays
    /// unset, so a later call loads once the setting is turned on. File values are merged with
    /// TryAdd, so counts already held in memory win.
    /// </summary>
    private async Task LoadCrashesAsync()
    {
        if (_crashesLoaded || !await RemembersCrashesAsync())
        {
            return;
        }

        _crashesLoaded = true;
        try
        {
            // A missing file or a JSON null leaves the in-memory counters unchanged.
            if (File.Exists(_crashFile)
                && JsonSerializer.Deserialize<Dictionary<Guid, int>>(await File.ReadAllTextAsync(_crashFile!)) is { } saved)
            {
                foreach (var (id, count) in saved)
                {
                    _crashes.TryAdd(id, count);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Reads the setting on every call, so turning RememberGameCrashes on or off takes effect at
    /// the next load or save.
    /// </summary>
    private async Task<bool> RemembersCrashesAsync()
    {
        return _crashFile is not null
            && _settings is not null
            && (await _settings.LoadAsync(CancellationToken.None)).RememberGameCrashes;
    }

    /// <summary>
    /// Writes the whole dictionary over the file. IO and permission errors are swallowed, which
    /// leaves only the in-memory counts.
    /// </summary>
    private async Task SaveCrashesAsync()
    {
        if (!await RemembersCrashesAsync())
        {
            return;
        }

        try
        {
            await File.WriteAllTextAsync(_crashFile!, JsonSerializer.Serialize(_crashes));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Raises the build's consecutive crash count and saves it before deciding anything. A crash
    /// during a safe launch only reports that mods and settings are not the cause. The dialog is
    /// skipped when there is no dialog service, or when the count is still below 2 and the game ran
    /// over 2 minutes. A first crash at 10 minutes shows nothing; a second one does; a first crash
    /// at 30 s shows the dialog.
    /// </summary>
    private async Task OnGameCrashedAsync(InstanceItemViewModel item, GameProcessResult? exit, bool safe)
    {
        await LoadCrashesAsync();
        var crashes = _crashes[item.Id] = _crashes.GetValueOrDefault(item.Id) + 1;
        await SaveCrashesAsync();
        if (safe)
        {
            item.ReportError(Loc.T("Игра завершилась сбоем и в безопасном режиме — дело не в модах и не в настройках сборки. Откройте консоль игры и отправьте лог в поддержку."));
            return;
        }

        if (_dialogs is null
            || (crashes < CrashesBeforeSafeMode && exit is not null && exit.Elapsed > CrashRightAfterStart))
        {
            return;
        }

        var directory = item.Profile.Instance.Directory;
        // Checked on a worker thread. Mods means any .jar in mods; packs means any entry in
        // resourcepacks or shaderpacks.
        var (hasMods, hasPacks) = await Task.Run(() => (
            HasEntries(Path.Combine(directory, "mods"), "*.jar"),
            HasEntries(Path.Combine(directory, "resourcepacks"), "*") || HasEntries(Path.Combine(directory, "shaderpacks"), "*")));
        var settings = _settings is null ? null : await _settings.LoadAsync(CancellationToken.None);
        var runtime = item.Profile.Runtime;
        // True when any per-build or global JVM argument or launch command is non-blank.
        var hasCommands = new[]
        {
            runtime.ExtraJvmArguments,
            runtime.PreLaunchCommand,
            runtime.WrapperCommand,
            runtime.PostExitCommand,
            settings?.CustomJvmArguments,
            settings?.PreLaunchCommand,
            settings?.WrapperCommand,
            settings?.PostExitCommand
        }.Any(value => !string.IsNullOrWhiteSpace(value));
        // With nothing that safe mode could turn off, no dialog is shown.
        if (!hasMods && !hasPacks && !hasCommands)
        {
            return;
        }

        // Crash reports are searched from the game's start time, or without a start time when the
        // game exited during launch.
        var suspects = await Task.Run(() => CrashSuspects.Find(directory, exit?.StartedAtUtc));
        var crashCount = Loc.F("Сбоев подряд: {0}", crashes);
        var exitText = exit is null
            ? Loc.T("Игра закрылась сразу после запуска.")
            : Loc.F("Код завершения: {0}, игра работала {1:0} с.", exit.ExitCode, exit.Elapsed.TotalSeconds);
        string[] suspectText = suspects.Count == 0
            ? Array.Empty<string>()
            : [Loc.F("Возможная причина по отчёту о сбое: {0}.", DescribeSuspects(suspects))];
        // Three checks, each checked by default. A check whose category is empty carries a reason
        // text instead of null.
        var result = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.F("Сборка «{0}» завершилась сбоем", item.Name),
            Message = Loc.T("Запустить её один раз в безопасном режиме? Отмеченное ниже будет отключено только на этот запуск: после закрытия игры моды и настройки вернутся на место, файлы сборки навсегда не меняются."),
            Details = [crashCount, exitText, .. suspectText],
            Checks =
            [
                new DialogCheck("mods", Loc.T("Без модов сборки"), Loc.T("Моды из папки mods временно откладываются в сторону."), hasMods ? null : Loc.T("в сборке нет модов"), true),
                new DialogCheck("packs", Loc.T("Без наборов ресурсов и шейдеров"), Loc.T("Выбор наборов и шейдеров в настройках игры временно выключается."), hasPacks ? null : Loc.T("наборов ресурсов и шейдеров нет"), true),
                new DialogCheck("commands", Loc.T("Без своих JVM-аргументов и команд"), Loc.T("Игра запускается с параметрами лаунчера по умолчанию."), hasCommands ? null : Loc.T("своих аргументов и команд нет"), true)
            ],
            ConfirmText = Loc.T("Запустить в безопасном режиме"),
            CancelText = Loc.T("Не сейчас")
        }, default);
        var chosen = result.CheckedIds ?? Array.Empty<string>();
        // Each checked id switches off its matching part for this one launch.
        var options = new SafeLaunchOptions(chosen.Contains("mods"), chosen.Contains("packs"), chosen.Contains("commands"), null);
        // No relaunch when the user declines or unchecks everything.
        if (!result.Confirmed || !options.Any)
        {
            return;
        }

        item.ClearError();
        // The safe relaunch goes through PlayCoreAsync again; if it crashes, the safe branch above
        // reports it, and the counter keeps rising.
        await PlayCoreAsync(item, options, CancellationToken.None);
    }

    /// <summary>
    /// Joins suspects with commas, adding the file name in parentheses when known. A ("a.jar") and
    /// B (no file) give "A (a.jar), B".
    /// </summary>
    public static string DescribeSuspects(IReadOnlyList<CrashSuspect> suspects) =>
        string.Join(", ", suspects.Select(suspect => suspect.FileName is null ? suspect.Name : suspect.Name + " (" + suspect.FileName + ")"));

    /// <summary>
    /// A missing folder, or an IO or permission error while listing it, counts as empty.
    /// </summary>
    private static bool HasEntries(string folder, string pattern)
    {
        try
        {
            return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder, pattern).Any();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Attaches the game's exit task and log to the session coordinator, then refreshes the whole
    /// page once AttachAsync completes.
    /// </summary>
    private async Task TrackAsync(string name, ServerConnectResult result)
    {
        await _sessions!.AttachAsync(name, result.GameExit, result.Log, null);
        await RefreshAsync(CancellationToken.None);
    }

    /// <summary>
    /// Re-reads the profile by id instead of trusting the item's copy. The folder opens only when
    /// the root status allows changes and the folder exists; otherwise the status description, or a
    /// fallback message, is shown on the item.
    /// </summary>
    private async Task OpenInstanceFolderAsync(InstanceItemViewModel item)
    {
        if (_instances is null)
        {
            return;
        }

        var profiles = await _instances.GetProfilesAsync(CancellationToken.None);
        var profile = profiles.FirstOrDefault(p => p.Instance.Id == item.Id);
        var status = await _instances.GetRootStatusAsync(item.Id, CancellationToken.None);
        if (profile is null || !status.AllowsChanges() || !Directory.Exists(profile.Instance.Directory))
        {
            item.ReportError(status.Describe() ?? Loc.T("Папка сборки не существует. Файлы не изменены."));
            return;
        }

        DefaultProcessHelper.OpenFolder(profile.Instance.Directory);
    }

    /// <summary>
    /// Returns null only when the build's files may be deleted: no launch or game in progress, a
    /// root folder owned by this build, and a folder that still exists. Any other result is the
    /// reason text shown on the delete-files option.
    /// </summary>
    private async Task<string?> FilesUnavailableReasonAsync(InstanceItemViewModel item)
    {
        if (item.IsLaunching || _running.Contains(item.Id))
        {
            return Loc.T("игра этой сборки запущена — закройте её, чтобы удалить файлы.");
        }

        if (_instances is null)
        {
            return Loc.T("список сборок недоступен.");
        }

        var status = await _instances.GetRootStatusAsync(item.Id, CancellationToken.None);
        if (status != InstanceRootStatus.Owned)
        {
            return status.Describe() ?? Loc.T("папка не принадлежит этой сборке.");
        }

        return Directory.Exists(item.Profile.Instance.Directory) ? null : Loc.T("папки сборки уже нет.");
    }

    /// <summary>Сборка, которую кнопка «Последняя сборка на главный экран» предлагает сделать главной: последняя запущенная.</summary>
    public InstanceItemViewModel? LatestLaunchedBuild => RecentLaunches.FirstOrDefault();

    /// <summary>
    /// Worlds are counted only when the files could be deleted. The delete-files option is
    /// preselected only when the policy is "delete" and nothing blocks it; without settings the
    /// policy is "ask". After success the pin is removed and the list reloaded. IO, permission and
    /// invalid-state failures stop the process with a message on the item.
    /// </summary>
    public async Task DeleteInstanceAsync(InstanceItemViewModel item)
    {
        if (_instances is null || _dialogs is null)
        {
            return;
        }

        var filesProblem = await FilesUnavailableReasonAsync(item);
        var policy = _settings is null ? "ask" : (await _settings.LoadAsync(CancellationToken.None)).InstanceDeletePolicy;
        var worlds = filesProblem is null ? await Task.Run(() => CountWorlds(item.Profile.Instance.Directory)) : 0;
        var result = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.F("Удалить сборку «{0}»?", item.Name),
            Message = Loc.T("Сборка пропадёт из списка лаунчера."),
            Details = worlds > 0 ? [Loc.F("Миров в папке сборки: {0}", worlds)] : [],
            Options =
            [
                new DialogOption("keep", Loc.T("Оставить файлы"), Loc.T("Папка сборки с мирами и модами останется на диске.")),
                new DialogOption("delete", Loc.T("Удалить файлы"), Loc.T("Папка сборки удалится вместе с мирами, модами и настройками."), filesProblem, true)
            ],
            DefaultOptionId = policy == "delete" && filesProblem is null ? "delete" : "keep",
            ConfirmText = Loc.T("Удалить"),
            IsDanger = true
        }, default);
        if (!result.Confirmed)
        {
            return;
        }

        // Even if the dialog returns "delete", a blocking reason found before the dialog keeps the
        // files.
        var deleteFiles = result.OptionId == "delete" && filesProblem is null;
        try
        {
            if (deleteFiles && _backups is not null)
            {
                // Миры и настройки — в копию в папке лаунчера до того, как папка сборки удалится.
                await _backups.CreateAsync(item.Id, item.Profile.Instance.Directory, "delete", null, CancellationToken.None);
            }

            await _instances.DeleteAsync(item.Id, deleteFiles, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            item.ReportError(Loc.T("Не удалось удалить сборку: ") + StorageFailure.Describe(error, Loc.T("папка сборки")));
            return;
        }

        // Uses the name held by the item before the list is reloaded.
        StatusMessage = Loc.F("Сборка «{0}» удалена.", item.Name);
        if (_pins is not null)
        {
            await _pins.UnpinAsync(SidebarPinKind.Build, item.Id.ToString("D"));
        }

        await RefreshInstancesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Starts from a copy of the stored metadata, drops the image and banner keys, then writes the
    /// item's current icon metadata, so a removed picture's key is gone. The sidecar files are
    /// written on a worker thread before the profile is saved; if that step fails, the profile is
    /// not saved. On success the item is refreshed from the saved profile.
    /// </summary>
    private async Task SaveInstanceSettingsAsync(InstanceItemViewModel item)
    {
        if (_instances is null)
        {
            return;
        }

        var directory = item.Profile.Instance.Directory;
        var metadata = new Dictionary<string, string>(item.Profile.Metadata);
        foreach (var key in new[] { BuildIconViewModel.ImageKey, BuildIconViewModel.BannerKey })
        {
            metadata.Remove(key);
        }

        foreach (var (key, value) in item.BuildIconMetadata())
        {
            metadata[key] = value;
        }

        try
        {
            await Task.Run(() =>
            {
                // The icon is decoded to width 256, the banner to BuildIconViewModel.BannerWidth.
                SaveSidecar(item.PendingIconImagePath, item.RemoveIconImage, Path.Combine(directory, BuildIconViewModel.ImageFileName), 256);
                SaveSidecar(item.PendingBannerPath, item.RemoveBanner, Path.Combine(directory, BuildIconViewModel.BannerFileName), BuildIconViewModel.BannerWidth);
            });
            var profile = item.Profile with { Runtime = item.BuildRuntime(), Metadata = metadata };
            await _instances.SaveAsync(profile, CancellationToken.None);
            item.Refresh(profile);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or NotSupportedException)
        {
            item.ReportError(Loc.T("Настройки сборки не сохранились: ") + StorageFailure.Describe(error, Loc.T("папка сборки")));
            return;
        }

        StatusMessage = Loc.F("Настройки сборки «{0}» сохранены.", item.Name);
    }

    // The picked picture is decoded within the size limits and saved as the
    // build's PNG sidecar; a removed picture deletes the sidecar.
    private static void SaveSidecar(string? pendingPath, bool remove, string target, int width)
    {
        if (pendingPath is not null)
        {
            using var bitmap = ImageSafety.DecodeFileToWidth(pendingPath, 8 * 1024 * 1024, width, ImageSafety.PlayerPictures);
            bitmap.Save(target);
        }
        else if (remove && File.Exists(target))
        {
            File.Delete(target);
        }
    }

    /// <summary>
    /// Counts the subfolders of saves as worlds; a missing folder or an IO or permission error
    /// gives 0.
    /// </summary>
    private static int CountWorlds(string directory)
    {
        try
        {
            var saves = Path.Combine(directory, "saves");
            return Directory.Exists(saves) ? Directory.GetDirectories(saves).Length : 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The dialog validates with NameProblem excluding this build, so its own name does not count
    /// as taken. An unchanged name returns without saving. Only the profile name changes. The pin
    /// label and the list are updated after a successful save.
    /// </summary>
    public async Task RenameInstanceAsync(InstanceItemViewModel item)
    {
        if (_instances is null || _dialogs is null)
        {
            return;
        }

        var result = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Переименовать сборку"),
            Message = Loc.T("Меняется только название в лаунчере: папка, миры и настройки сборки остаются на месте."),
            InputLabel = Loc.T("Название сборки"),
            InputText = item.Name,
            InputMaxLength = 64,
            Validate = text => NameProblem(text, item.Id),
            ConfirmText = Loc.T("Сохранить")
        }, default);
        if (!result.Confirmed || result.Text is not { } name || name == item.Name)
        {
            return;
        }

        try
        {
            await _instances.SaveAsync(item.Profile with { Instance = item.Profile.Instance with { Name = name } }, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            item.ReportError(Loc.T("Не удалось переименовать сборку: ") + StorageFailure.Describe(error, Loc.T("список сборок")));
            return;
        }

        // item.Name still holds the old name here, because the list has not been reloaded yet.
        StatusMessage = Loc.F("Сборка «{0}» переименована в «{1}».", item.Name, name);
        if (_pins is not null)
        {
            await _pins.RenameAsync(SidebarPinKind.Build, item.Id.ToString("D"), name, default);
        }

        await RefreshInstancesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Checks the build limits first, then picks a free copy name. It measures the folder size and
    /// counts worlds on a worker thread for the confirmation. Cloning also runs on a worker thread.
    /// The copy is saved with the source's metadata plus the item's current icon metadata.
    /// </summary>
    public async Task DuplicateInstanceAsync(InstanceItemViewModel item)
    {
        if (_instances is null || _dialogs is null)
        {
            return;
        }

        var limitProblem = await CheckBuildLimitsAsync(CancellationToken.None);
        if (limitProblem is not null)
        {
            item.ReportError(limitProblem);
            return;
        }

        var name = CopyName(item.Name);
        var directory = item.Profile.Instance.Directory;
        var (size, worlds) = await Task.Run(() => (StorageUsage.DirectorySize(directory), CountWorlds(directory)));
        var details = Loc.F("Будет скопировано: {0}", StorageUsage.Format(size))
            + (worlds > 0 ? Loc.F(", миров: {0}", worlds) : string.Empty);
        if (!await _dialogs.ConfirmAsync(
                Loc.F("Дублировать сборку «{0}»?", item.Name),
                Loc.F("Появится сборка «{0}» — копия папки со всеми мирами, настройками и модами. Изменения в копии не затронут исходную сборку.", name),
                Loc.T("Дублировать"),
                false,
                [details]))
        {
            return;
        }

        try
        {
            var copy = await Task.Run(() => _instances.CloneAsync(item.Id, name, CancellationToken.None));
            // Replaces the clone's metadata with the source's, so keys that only the clone had are
            // dropped.
            var metadata = new Dictionary<string, string>(item.Profile.Metadata);
            foreach (var (key, value) in item.BuildIconMetadata())
            {
                metadata[key] = value;
            }

            await _instances.SaveAsync(copy with { Metadata = metadata }, CancellationToken.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            item.ReportError(Loc.T("Не удалось дублировать сборку: ") + StorageFailure.Describe(error, Loc.T("папка сборки")));
            return;
        }

        StatusMessage = Loc.F("Сборка «{0}» создана — копия «{1}».", name, item.Name);
        await RefreshInstancesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Sets the build page request first, so the page shows this build's section when the
    /// navigation lands.
    /// </summary>
    private Task OpenBuildPageAsync(InstanceItemViewModel item, string section)
    {
        if (_buildPage is null || _pages is null)
        {
            return Task.CompletedTask;
        }

        _buildPage.Set(item.Id, section);
        return _pages.NavigateAsync("build", default);
    }

    /// <summary>
    /// Tries " (копия)", then " (копия 2)", " (копия 3)" and so on, until a name is free, comparing
    /// FormC-normalized names ignoring case. If "Build" and "Build (копия)" exist, the result is
    /// "Build (копия 2)". Long names are cut so the result fits 64 characters: a 62-character name
    /// with the 8-character first suffix keeps 56 characters, trimmed of trailing spaces.
    /// </summary>
    private string CopyName(string name)
    {
        var taken = Instances
            .Select(item => item.Name.Normalize(NormalizationForm.FormC))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (true)
        {
            var suffix = number == 1 ? Loc.T(" (копия)") : Loc.F(" (копия {0})", number);
            var candidate = (name.Length + suffix.Length > 64 ? name.Substring(0, 64 - suffix.Length).TrimEnd() : name) + suffix;
            if (!taken.Contains(candidate.Normalize(NormalizationForm.FormC)))
            {
                return candidate;
            }

            number++;
        }
    }

    /// <summary>
    /// Checks a new name, so no existing build is excluded from the duplicate check.
    /// </summary>
    public string? BuildNameProblem(string name) => NameProblem(name, null);

    /// <summary>
    /// Requires 1 to 64 characters, counted on the raw string, and no control characters. The name
    /// must also be unique among builds other than the excluded id, compared after FormC
    /// normalization and ignoring case. A precomposed "é" and "e" plus a combining accent therefore
    /// collide.
    /// </summary>
    private string? NameProblem(string name, Guid? except)
    {
        if (name.Length is < 1 or > 64)
        {
            return Loc.T("Название сборки: от 1 до 64 символов.");
        }

        if (name.Any(char.IsControl))
        {
            return Loc.T("Название не может содержать управляющие символы.");
        }

        var key = name.Normalize(NormalizationForm.FormC);
        return Instances.Any(item => item.Id != except
                && string.Equals(item.Name.Normalize(NormalizationForm.FormC), key, StringComparison.OrdinalIgnoreCase))
            ? Loc.T("Сборка с таким названием уже есть.")
            : null;
    }

    /// <summary>
    /// A block counts as shown only when it is present in HomeLayout and marked visible.
    /// </summary>
    public bool ShowDownloads => IsShown("downloads");

    public bool ShowFavorites => IsShown("favorites");

    public bool ShowRecent => IsShown("recent");

    public bool ShowFriends => IsShown("friends");

    public bool ShowQuickActions => IsShown("quickActions");

    public bool ShowStats => IsShown("stats");

    /// <summary>
    /// Size "S" gives 2 cards and "M" gives 3. "L" or any other size gives RecentLaunchLimit (4). A
    /// missing block reads as "M" through SizeOf, so it gives 3.
    /// </summary>
    public int RecentCardCount => SizeOf("recent") switch
    {
        "S" => 2,
        "M" => 3,
        _ => RecentLaunchLimit,
    };

    /// <summary>
    /// Size "S" gives 240, "L" gives 380, and anything else, including a missing block, gives 300.
    /// </summary>
    public double HeroMinHeight => SizeOf("hero") switch
    {
        "S" => 240,
        "L" => 380,
        _ => 300,
    };

    /// <summary>
    /// Unknown block ids are shown as the id itself.
    /// </summary>
    public static string HomeBlockTitle(string block) => block switch
    {
        "hero" => Loc.T("Главный блок (сборка или витрина серверов)"),
        "recent" => Loc.T("Недавние запуски"),
        "friends" => Loc.T("Друзья"),
        "quickActions" => Loc.T("Быстрые действия"),
        "stats" => Loc.T("Статистика игры"),
        "downloads" => Loc.T("Загрузки"),
        "favorites" => Loc.T("Избранные серверы"),
        _ => block,
    };

    private bool IsShown(string block) => HomeLayout.Any(item => item.Block == block && item.Visible);

    /// <summary>
    /// Falls back to "M" when the block is absent or has no size.
    /// </summary>
    private string SizeOf(string block) => HomeLayout.FirstOrDefault(item => item.Block == block)?.Size ?? "M";

    private IReadOnlyList<HomeBlock> SavedHome() => _themes?.Profile.GetHome() ?? HomeBlocks.Default;

    /// <summary>
    /// Skipped while editing, so a page refresh does not throw away the unsaved preview.
    /// </summary>
    private void LoadHomeLayout()
    {
        if (!IsEditingHome)
        {
            HomeLayout = SavedHome();
        }
    }

    /// <summary>
    /// Main blocks come before side blocks: OrderBy puts false first and keeps the order within
    /// each group, so each group occupies one contiguous range. A size missing from
    /// HomeBlocks.Sizes gives IndexOf -1, which becomes 0. Each item calls PreviewHome when
    /// changed.
    /// </summary>
    [RelayCommand]
    private void EditHome()
    {
        HomeEditor.Clear();
        foreach (var block in HomeLayout.OrderBy(item => HomeBlocks.IsSide(item.Block)))
        {
            HomeEditor.Add(new HomeBlockEditItem(block.Block, PreviewHome)
            {
                IsShown = block.Visible,
                SizeIndex = Math.Max(0, HomeBlocks.Sizes.ToList().IndexOf(block.Size))
            });
        }

        IsEditingHome = true;
    }

    /// <summary>
    /// The target is clamped to the range of positions held by blocks in the same group as the
    /// moved one. With the editor [main0, main1, main2, side3, side4], moving side4 to 0 lands at
    /// 3. The clamp relies on EditHome keeping each group contiguous.
    /// </summary>
    public void MoveHomeBlockTo(HomeBlockEditItem? item, int target)
    {
        if (item is null)
        {
            return;
        }

        var index = HomeEditor.IndexOf(item);
        var positions = HomeEditor
            .Select((other, position) => (other, position))
            .Where(pair => HomeBlocks.IsSide(pair.other.Block) == HomeBlocks.IsSide(item.Block))
            .Select(pair => pair.position)
            .ToList();
        if (index < 0 || positions.Count == 0)
        {
            return;
        }

        target = Math.Clamp(target, positions[0], positions[positions.Count - 1]);
        if (target == index)
        {
            return;
        }

        HomeEditor.Move(index, target);
        PreviewHome();
    }

    /// <summary>
    /// The catalog is fetched only when there is at least one favourite id. Up to five favourites
    /// are kept, online first, then by player count. Their entries are added to `_popularEntries`
    /// with TryAdd, so PlayFavoriteAsync can find them. Listed errors are swallowed, and
    /// HasFavoriteServers is recomputed either way.
    /// </summary>
    private async Task RefreshFavoritesAsync(CancellationToken cancellationToken)
    {
        if (_favorites is null || _catalog is null)
        {
            return;
        }

        try
        {
            var ids = await _favorites.GetFavoriteServerIdsAsync(cancellationToken);
            IReadOnlyList<ServerEntry> servers = ids.Count == 0
                ? Array.Empty<ServerEntry>()
                : await _catalog.GetServersAsync(cancellationToken);
            FavoriteServers.Clear();
            foreach (var server in servers
                .Where(server => ids.Contains(server.Id))
                .OrderByDescending(server => server.IsOnline)
                .ThenByDescending(server => server.Online)
                .Take(5))
            {
                _popularEntries.TryAdd(server.Id, server);
                FavoriteServers.Add(new FavoriteServerItem(
                    server.Id,
                    server.Name,
                    server.IsOnline
                        ? server.Slots > 0
                            ? Loc.F("Игроков: {0} из {1}", server.Online, server.Slots)
                            : Loc.F("Игроков: {0}", server.Online)
                        : Loc.T("Не в сети"),
                    server.IsOnline && server.Game is not null && _connect is not null));
            }
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException)
        {
        }

        HasFavoriteServers = FavoriteServers.Count > 0;
    }

    /// <summary>
    /// Connects without progress reporting. A failure goes to the shared PopularStatus, and a
    /// successful game is tracked in the background.
    /// </summary>
    [RelayCommand]
    private async Task PlayFavoriteAsync(FavoriteServerItem? item)
    {
        if (item is null || _connect is null || !_popularEntries.TryGetValue(item.Id, out var server))
        {
            return;
        }

        PopularStatus = null;
        var result = await _connect.ConnectAsync(server.Id, null, CancellationToken.None);
        if (!result.Success)
        {
            PopularStatus = result.Message ?? Loc.T("Подключиться не получилось.");
        }
        else if (_sessions is not null && result.GameExit is not null)
        {
            _ = TrackAsync(server.Name, result);
        }
    }

    [RelayCommand]
    private Task OpenDownloadsAsync(CancellationToken cancellationToken) =>
        Activity?.OpenDownloadsAsync(cancellationToken) ?? Task.CompletedTask;

    [RelayCommand]
    private void MoveHomeBlockUp(HomeBlockEditItem? item)
    {
        MoveHomeBlock(item, -1);
    }

    [RelayCommand]
    private void MoveHomeBlockDown(HomeBlockEditItem? item)
    {
        MoveHomeBlock(item, 1);
    }

    /// <summary>
    /// Moves one step up or down. The move is refused at either end of the list, or when the
    /// neighbour belongs to the other group (main versus side).
    /// </summary>
    public void MoveHomeBlock(HomeBlockEditItem? item, int direction)
    {
        if (item is null)
        {
            return;
        }

        var index = HomeEditor.IndexOf(item);
        var target = index + direction;
        if (index < 0 || target < 0 || target >= HomeEditor.Count
            || HomeBlocks.IsSide(HomeEditor[target].Block) != HomeBlocks.IsSide(item.Block))
        {
            return;
        }

        HomeEditor.Move(index, target);
        PreviewHome();
    }

    /// <summary>
    /// Normalizes the editor blocks, leaves edit mode and shows the result. It saves through the
    /// theme service when present, then refreshes, which now reloads the saved layout because
    /// editing has ended.
    /// </summary>
    [RelayCommand]
    private async Task SaveHomeAsync(CancellationToken cancellationToken)
    {
        var layout = HomeBlocks.Normalize(HomeEditor.Select(item => item.ToBlock()));
        IsEditingHome = false;
        HomeLayout = layout;
        if (_themes is not null)
        {
            _themes.SetHome(layout);
            await _themes.SaveProfileAsync(cancellationToken);
        }

        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Restores the saved layout; the editor list is rebuilt on the next EditHome.
    /// </summary>
    [RelayCommand]
    private void CancelHomeEdit()
    {
        IsEditingHome = false;
        HomeLayout = SavedHome();
    }

    /// <summary>
    /// Asks for confirmation only when a dialog service exists. It resets HomeLayout to the default
    /// and rebuilds the editor from it; nothing is saved until SaveHomeAsync.
    /// </summary>
    [RelayCommand]
    private async Task ResetHomeEditAsync()
    {
        if (_dialogs is not null
            && !await _dialogs.ConfirmAsync(
                Loc.T("Вернуть стандартную главную?"),
                Loc.T("Блоки, их порядок и размеры станут как при установке. Изменение сохранится кнопкой «Сохранить»."),
                Loc.T("Вернуть"),
                false,
                null))
        {
            return;
        }

        HomeLayout = HomeBlocks.Default;
        EditHome();
    }

    /// <summary>
    /// Shows the editor's normalized blocks as the live layout while editing.
    /// </summary>
    private void PreviewHome()
    {
        HomeLayout = HomeBlocks.Normalize(HomeEditor.Select(item => item.ToBlock()));
    }

    /// <summary>
    /// HasIncomingRequests and IncomingRequestsText are computed from the count and have no change
    /// notification of their own.
    /// </summary>
    partial void OnIncomingRequestCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(IncomingRequestsText));
    }

    partial void OnQuickFriendNicknameChanged(string value)
    {
        AddQuickFriendCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsSelectedBuildLayoutChanged(bool value)
    {
        OnPropertyChanged(nameof(IsShowcaseLayout));
    }

    /// <summary>
    /// For an uninstalled build the text names the Minecraft version to download, with " and
    /// &lt;loader&gt;" added for non-vanilla builds; an installed build reports its game files as
    /// installed.
    /// </summary>
    partial void OnSelectedBuildChanged(InstanceItemViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedBuild));
        IsSelectedBuildInstalled = value is not null && _gameDirectory is not null && IsInstalled(value.Profile.Instance, _gameDirectory);
        SelectedBuildStatusText = value is null
            ? string.Empty
            : IsSelectedBuildInstalled
                ? Loc.T("Файлы игры установлены")
                : Loc.F("При первом запуске скачаются файлы Minecraft {0}", value.MinecraftVersion)
                  + (IsVanilla(value.Profile.Instance.Loader) ? string.Empty : Loc.F(" и {0}", value.LoaderText));
    }

    /// <summary>
    /// Moves the ErrorMessage subscription from the old selection to the new one, so only the
    /// current build's errors refresh the badge, then refreshes the badge immediately.
    /// </summary>
    partial void OnSelectedBuildChanged(InstanceItemViewModel? oldValue, InstanceItemViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnSelectedBuildPropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnSelectedBuildPropertyChanged;
        }

        NotifySelectedBuildBadge();
    }

    /// <summary>
    /// The badge depends on the install state as well as on the error.
    /// </summary>
    partial void OnIsSelectedBuildInstalledChanged(bool value)
    {
        NotifySelectedBuildBadge();
    }

    /// <summary>
    /// All of these are computed from HomeLayout, so each one is raised whenever the layout is
    /// replaced.
    /// </summary>
    partial void OnHomeLayoutChanged(IReadOnlyList<HomeBlock> value)
    {
        OnPropertyChanged(nameof(ShowRecent));
        OnPropertyChanged(nameof(ShowFriends));
        OnPropertyChanged(nameof(ShowQuickActions));
        OnPropertyChanged(nameof(ShowStats));
        OnPropertyChanged(nameof(ShowDownloads));
        OnPropertyChanged(nameof(ShowFavorites));
        OnPropertyChanged(nameof(RecentCardCount));
        OnPropertyChanged(nameof(HeroMinHeight));
    }
}
