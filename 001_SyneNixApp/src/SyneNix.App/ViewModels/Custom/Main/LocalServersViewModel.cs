/*
 * Backs the page that creates, runs and shares locally hosted game servers. A four-step wizard
 * collects the name, port and version, and CreateAsync then saves a profile, records the EULA
 * acceptance and installs the server files with download progress. The other commands act on
 * Selected: start, stop, send console commands, copy or restore the world, and whitelist friends
 * while publishing a time-limited invite. While the page is active, a one-second timer re-reads
 * the selected server's console and profile. Most commands run inside RunAsync, which turns the
 * expected exception types into ErrorMessage, and most end by calling RefreshAsync so the list
 * matches the service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Downloads;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Social;
using SyneNix.Infrastructure.Services.Downloads;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Servers;
using SyneNix.Presentation.Mvvm;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class LocalServersViewModel : PageViewModelBase
{
    public const string EulaUrl = "https://aka.ms/MinecraftEULA";
    // Приглашение в «Серверы друзей» действует 12 часов.
    private static readonly TimeSpan InviteLifetime = TimeSpan.FromHours(12);
    private readonly ILocalServerService _servers;
    private readonly IServerLaunchPreparer _preparer;
    private readonly IWorldSessionsClient _worldSessions;
    private readonly ISocialService _social;
    private readonly IGameVersionService _versions;
    private readonly ISettingsService _settings;
    private readonly IAccountSessionService _accounts;
    private readonly DispatcherTimer _consoleTimer;
    private readonly LocalServerBackupService _backups;
    private readonly AppPaths _paths;
    /// <summary>
    /// Optional: when it is null, the restore and stop confirmations are skipped and the action
    /// goes ahead at once.
    /// </summary>
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Optional: it is handed to each DownloadActivity that CreateAsync builds to report install
    /// progress.
    /// </summary>
    private readonly IDownloadQueueService? _downloads;

    public LocalServersViewModel(
        ILocalServerService servers,
        IServerLaunchPreparer preparer,
        IWorldSessionsClient worldSessions,
        ISocialService social,
        IGameVersionService versions,
        ISettingsService settings,
        IAccountSessionService accounts,
        LocalServerBackupService backups,
        AppPaths paths,
        IDialogService? dialogs = null,
        IDownloadQueueService? downloads = null)
    {
        _servers = servers;
        _preparer = preparer;
        _worldSessions = worldSessions;
        _social = social;
        _versions = versions;
        _settings = settings;
        _accounts = accounts;
        _backups = backups;
        _paths = paths;
        _dialogs = dialogs;
        _downloads = downloads;
        // Консоль выбранного сервера перечитывается, пока страница открыта (ActivateAsync/DeactivateAsync).
        _consoleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _consoleTimer.Tick += OnConsoleTimerTick;
    }

    /// <summary>
    /// Assigned from code: by RefreshAsync, by SelectAsync (the item click callback) and after
    /// CreateAsync. OnSelectedChanged reacts to every change.
    /// </summary>
    [ObservableProperty]
    public partial LocalServerItemViewModel? Selected { get; private set; }

    [ObservableProperty]
    public partial string? NewServerName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? NewServerVersion { get; set; }

    /// <summary>
    /// Decimal because the UI edits it as a number. Every reader casts it to int and uses 25565
    /// when it is null, so 25565.9 becomes 25565.
    /// </summary>
    [ObservableProperty]
    public partial decimal? NewServerPort { get; set; }

    [ObservableProperty]
    public partial bool EulaAccepted { get; set; }

    // Мастер создания сервера — пошаговый: сначала имя и порт, затем версия,
    // затем про доступ; итог и соглашение — перед «Создать».
    public const int WizardSteps = 4;
    private static readonly string[] StepTitles =
    [
        Loc.T("Название и порт"),
        Loc.T("Версия Minecraft"),
        Loc.T("Кто сможет войти"),
        Loc.T("Итог и соглашение")
    ];

    [ObservableProperty]
    public partial int WizardStep { get; private set; } = 1;

    /// <summary>
    /// The clamp keeps the title lookup in range even if WizardStep leaves 1..4. Step 3 gives "Step
    /// 3 of 4 · &lt;third title&gt;".
    /// </summary>
    public string WizardTitle => Loc.F("Шаг {0} из {1} · {2}", WizardStep, WizardSteps, StepTitles[Math.Clamp(WizardStep, 1, WizardSteps) - 1]);
    public bool IsNameStep => WizardStep == 1;
    public bool IsVersionStep => WizardStep == 2;
    public bool IsAccessStep => WizardStep == 3;
    public bool IsConfirmStep => WizardStep == 4;
    public bool CanGoBack => WizardStep > 1;
    public bool IsLastStep => WizardStep == WizardSteps;
    public bool IsNotLastStep => WizardStep < WizardSteps;

    /// <summary>
    /// Only WizardStep changes raise a notification for this text, so it is recomputed as the user
    /// moves between steps, not on each keystroke.
    /// </summary>
    public string WizardSummary =>
        Loc.F("Название: {0}\n", NewServerName!.Trim())
        + Loc.F("Minecraft: {0} (официальный сервер Mojang)\n", NewServerVersion ?? Loc.T("не выбрана"))
        + Loc.F("Порт: {0}\n", (int)(NewServerPort ?? 25565m))
        + Loc.T("Вход: только игроки CalbeTia из списка сервера (whitelist); вы добавляете друзей после создания.\n")
        + Loc.T("Из интернета сервер доступен, только если вы сами откроете порт на роутере или используете туннель.");

    [ObservableProperty]
    public partial bool IsWizardOpen { get; private set; }

    [RelayCommand]
    private void OpenWizard()
    {
        ErrorMessage = null;
        WizardStep = 1;
        EulaAccepted = false;
        IsWizardOpen = true;
    }

    [RelayCommand]
    private void CloseWizard()
    {
        ErrorMessage = null;
        // When no servers exist, the wizard stays open because it is the only content the page can
        // show.
        IsWizardOpen = !HasServers;
        WizardStep = 1;
    }

    [RelayCommand]
    private void WizardBack()
    {
        ErrorMessage = null;
        if (WizardStep > 1)
            WizardStep--;
    }

    [RelayCommand]
    private void WizardNext()
    {
        // Only the first matching arm applies, so on step 1 the name is checked before the port. A
        // 60-character name reports the name error even if the port is 80. Steps 3 and 4 have no
        // checks.
        ErrorMessage = WizardStep switch
        {
            1 when NewServerName!.Trim().Length is < 1 or > 48 => Loc.T("Название сервера: от 1 до 48 символов."),
            1 when (int)(NewServerPort ?? 25565m) is < 1024 or > 65535 => Loc.T("Порт: от 1024 до 65535 (по умолчанию 25565)."),
            2 when string.IsNullOrWhiteSpace(NewServerVersion) => Loc.T("Выберите версию Minecraft."),
            _ => null
        };
        // A failed check leaves the step unchanged. On the last step, Next does nothing and
        // CreateAsync takes over.
        if (ErrorMessage is null && WizardStep < WizardSteps)
            WizardStep++;
    }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial string? ConsoleCommand { get; set; }

    public ObservableCollection<LocalServerItemViewModel> Servers { get; } = [];
    public ObservableCollection<string> AvailableVersions { get; } = [];
    public ObservableCollection<string> ConsoleLines { get; } = [];
    public ObservableCollection<InviteFriendViewModel> Friends { get; } = [];

    public bool HasServers => Servers.Count > 0;
    public bool HasSelected => Selected is not null;
    public bool HasFriends => Friends.Count > 0;
    public string EulaText => Loc.F("Я принимаю лицензионное соглашение Minecraft (EULA): {0}", EulaUrl);

    public string OtherAddressesText =>
        Selected is not null && VpnAddresses().Count > 0
            ? Loc.T("Через VPN (Radmin, Hamachi, ZeroTier…): ")
              + string.Join(", ", VpnAddresses().Select(address => $"{address}:{Selected.Profile.Port}"))
            : string.Empty;

    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The list is loaded before the console timer starts, so the first tick already has a
        // Selected to poll.
        await RefreshAsync(cancellationToken);
        _consoleTimer?.Start();
    }

    public override Task DeactivateAsync(CancellationToken cancellationToken)
    {
        // Stopping the timer ends console polling while the page is hidden. The next ActivateAsync
        // restarts it.
        _consoleTimer?.Stop();
        return Task.CompletedTask;
    }

    public ObservableCollection<ServerBackupItemViewModel> Backups { get; } = [];

    public bool HasBackups => Backups.Count > 0;
    public bool CanBackup => _backups is not null;

    /// <summary>
    /// Rebuilds the backup list for the current selection only. Each item gets RestoreBackupAsync
    /// as its restore callback.
    /// </summary>
    private void LoadBackups()
    {
        Backups.Clear();
        if (_backups is not null && Selected is not null)
            foreach (var backup in _backups.List(Selected.Id))
                Backups.Add(new ServerBackupItemViewModel(backup, RestoreBackupAsync));
        OnPropertyChanged(nameof(HasBackups));
    }

    [RelayCommand]
    private async Task CreateBackupAsync(CancellationToken cancellationToken)
    {
        var server = Selected;
        if (_backups is null || server is null)
            return;
        // The world files are locked while the server runs, so the copy is refused up front and
        // not attempted.
        if (server.IsRunning)
        {
            ErrorMessage = Loc.T("Остановите сервер, чтобы сделать копию мира: пока он работает, файлы мира заняты.");
            return;
        }

        await RunAsync(async () =>
        {
            StatusMessage = Loc.F("Копируем мир сервера «{0}»…", server.Name);
            // Runs the copy on the thread pool to keep the UI thread free. "manual" is passed as
            // the backup label.
            var backup = await Task.Run(() => _backups.CreateAsync(
                server.Id, server.Profile.WorkingDirectory, "manual", cancellationToken), cancellationToken);
            // A null result means there was no world to copy. Size is shown in MB: 5,242,880 bytes
            // gives "5".
            StatusMessage = backup is null
                ? Loc.T("У сервера ещё нет мира — копировать нечего.")
                : Loc.F("Копия мира сервера «{0}» сохранена ({1:0.#} МБ).", server.Name, backup.SizeBytes / 1024.0 / 1024.0);
            LoadBackups();
        });
    }

    /// <summary>
    /// Invoked from a backup item, not from a command, so it reads Selected at call time and
    /// restores into that server's working directory.
    /// </summary>
    private async Task RestoreBackupAsync(ServerBackupItemViewModel item)
    {
        var server = Selected;
        if (_backups is null || server is null)
            return;
        if (server.IsRunning)
        {
            ErrorMessage = Loc.T("Остановите сервер, чтобы вернуть копию мира.");
            return;
        }
        // The danger dialog must be confirmed, and its acknowledgement ticked, before anything is
        // replaced. Cancel returns without a status message.
        if (_dialogs is not null && !(await _dialogs.ShowAsync(new DialogRequest
            {
                Title = Loc.F("Вернуть мир сервера «{0}» из копии?", server.Name),
                Message = Loc.F("Миры сервера заменятся копией от {0}. Сначала лаунчер сохранит копию текущего состояния — её можно будет вернуть.", item.DateText),
                ConfirmText = Loc.T("Вернуть копию"),
                IsDanger = true,
                AcknowledgeText = Loc.T("Понимаю, что изменения мира после этой копии пропадут")
            })).Confirmed)
            return;

        await RunAsync(async () =>
        {
            StatusMessage = Loc.F("Мир сервера «{0}» возвращается из копии…", server.Name);
            // Runs with CancellationToken.None so a page deactivation cannot stop a restore
            // halfway through.
            var restored = await Task.Run(() => _backups.RestoreAsync(
                server.Id, server.Profile.WorkingDirectory, item.Backup, CancellationToken.None));
            // The call returns the names of what was restored. An empty result is shown as
            // settings only.
            StatusMessage = Loc.F("Мир сервера «{0}» возвращён из копии: {1}.", server.Name,
                restored.Count == 0 ? Loc.T("настройки") : string.Join(", ", restored));
            LoadBackups();
        });
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (_servers is null)
            return;

        await RunAsync(async () =>
        {
            // The id is remembered before the list is rebuilt, so the same server stays selected.
            // If it is gone, the first server is selected, or none when the list is empty.
            var selectedId = Selected?.Id;
            Servers.Clear();
            foreach (var profile in await _servers.GetProfilesAsync(cancellationToken))
                Servers.Add(new LocalServerItemViewModel(profile, AddressOf(profile), SelectAsync));
            Selected = Servers.FirstOrDefault(server => server.Id == selectedId) ?? Servers.FirstOrDefault();
            OnPropertyChanged(nameof(HasServers));
            if (!HasServers)
                IsWizardOpen = true;

            // Versions are fetched only once per view model, while the list is empty. Only
            // "release" entries are kept, newest first, and the newest becomes the default if none
            // was chosen.
            if (_versions is not null && AvailableVersions.Count == 0)
            {
                foreach (var version in (await _versions.GetAvailableVersionsAsync(cancellationToken))
                    .Where(item => item.Type == "release")
                    .OrderByDescending(item => item.ReleaseTime)
                    .Select(item => item.Id))
                    AvailableVersions.Add(version);
                NewServerVersion ??= AvailableVersions.FirstOrDefault();
            }

            if (_social is not null)
            {
                // Invite ticks are keyed by PlayerId so they survive the friend list being
                // rebuilt. A friend who disappears loses the tick.
                var invited = Friends.Where(friend => friend.IsInvited).Select(friend => friend.PlayerId).ToHashSet();
                Friends.Clear();
                foreach (var friend in await _social.GetFriendsAsync(cancellationToken))
                    Friends.Add(new InviteFriendViewModel(friend) { IsInvited = invited.Contains(friend.PlayerId) });
                OnPropertyChanged(nameof(HasFriends));
            }
        });
    }

    [RelayCommand]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        if (_servers is null || _settings is null)
            return;
        // The checks repeat the wizard's checks because this command can be invoked however the
        // steps were passed.
        if (!EulaAccepted)
        {
            ErrorMessage = Loc.T("Чтобы создать сервер Minecraft, примите EULA.");
            return;
        }

        var name = NewServerName!.Trim();
        if (name.Length is < 1 or > 48 || string.IsNullOrWhiteSpace(NewServerVersion))
        {
            ErrorMessage = Loc.T("Укажите название (до 48 символов) и версию Minecraft.");
            return;
        }
        var port = (int)(NewServerPort ?? 25565m);
        if (port is < 1024 or > 65535)
        {
            ErrorMessage = Loc.T("Порт: от 1024 до 65535.");
            return;
        }

        var settings = await _settings.LoadAsync(cancellationToken);
        // Every non-letter, non-digit becomes a dash and edge dashes are trimmed: "My Server!"
        // becomes "My-Server".
        string safeName = new([.. name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')]);
        safeName = safeName.Trim('-');
        var root = string.IsNullOrWhiteSpace(settings.ServerRootDirectory) ? _paths.ServerDirectory : settings.ServerRootDirectory;
        // The server root comes from settings, or from the app's server directory when that
        // setting is blank. A six-hex-digit suffix from a new GUID keeps folders unique, so two
        // servers named alike get "My-Server-3f2a9c" and a different folder.
        var directory = Path.Combine(root, safeName + "-" + Guid.NewGuid().ToString("N")[..6]);

        IsBusy = true;
        try
        {
            await RunAsync(async () =>
            {
                // The profile starts stopped and has blank Java path and agent. StartAsync fills
                // those in later from the launch preparer.
                var profile = await _servers.CreateProfileAsync(new LocalServerProfile(
                    Guid.Empty, name, LocalServerKind.Vanilla, NewServerVersion!,
                    string.Empty, directory, string.Empty, port, 10, 2048, false,
                    LocalServerState.Stopped, null, null, null), cancellationToken);

                // Владелец уже отметил согласие с EULA в мастере — лаунчер
                // записывает его в папку сервера.
                await _servers.AcceptEulaAsync(profile.Id, cancellationToken);

                StatusMessage = Loc.F("Скачиваем официальный сервер Minecraft {0}…", profile.MinecraftVersion);
                // The download entry is keyed by "server:" plus the profile id and reports into
                // the queue while the install runs.
                var activity = new DownloadActivity(
                    _downloads, "server:" + profile.Id, Loc.F("Сервер «{0}»", name),
                    Loc.F("Minecraft {0} · официальный сервер", profile.MinecraftVersion), directory, 0);
                try
                {
                    await _servers.InstallAsync(profile.Id, new Progress<double>(value => activity.Report(value)), cancellationToken);
                    await activity.CompleteAsync();
                }
                catch (OperationCanceledException)
                {
                    await activity.FailAsync(Loc.T("Отменено."));
                    throw;
                }
                catch
                {
                    await activity.FailAsync(Loc.T("Сервер не скачался — причина показана на странице «Мои серверы»."));
                    throw;
                }
                StatusMessage = Loc.F("Сервер «{0}» готов. Нажмите «Запустить».", name);
                // After a successful install the wizard is reset, so the next open starts on step
                // 1 with the EULA unticked.
                EulaAccepted = false;
                IsWizardOpen = false;
                WizardStep = 1;
                await RefreshAsync(cancellationToken);
                // Selects the new server explicitly, because the refresh alone would keep the
                // previous selection.
                Selected = Servers.FirstOrDefault(server => server.Id == profile.Id);
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_servers is null || _preparer is null || Selected is null)
            return;
        var server = Selected;
        IsBusy = true;
        await RunAsync(async () =>
        {
            // The preparer resolves the Java runtime and agent for the server's game version and
            // streams its progress messages into StatusMessage. An Error result stops the start
            // before the profile is touched.
            var preparation = await _preparer.PrepareAsync(server.Profile.MinecraftVersion,
                new Progress<SyneNix.Core.Services.Launching.ServerConnectProgress>(
                    step => StatusMessage = step.Message), cancellationToken);
            if (preparation.Error is not null)
            {
                ErrorMessage = preparation.Error;
                return;
            }
            // The prepared Java path and agent are saved into the profile before starting, so the
            // service launches with them.
            var profile = await _servers.UpdateProfileAsync(
                server.Profile with { JavaPath = preparation.JavaPath, JvmAgent = preparation.JvmAgent }, cancellationToken);
            // Владелец всегда в allowlist: иначе после первого же «Сохранить
            // приглашения» владелец оказывался за бортом своего сервера.
            if (!File.Exists(Path.Combine(profile.WorkingDirectory, "whitelist.json")))
                await _servers.SetWhitelistAsync(profile.Id, Me(), cancellationToken);
            // Only the start is awaited here. The running state appears through the refresh and
            // the timer's profile reads.
            await _servers.StartAsync(profile.Id, cancellationToken);
            StatusMessage = Loc.F("Сервер «{0}» запускается. Адрес: {1}.", profile.Name, AddressOf(profile));
            await RefreshAsync(cancellationToken);
        });
        // Cleared without try/finally, so an exception type that RunAsync does not catch leaves
        // IsBusy set.
        IsBusy = false;
    }

    [RelayCommand]
    private async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_servers is null || Selected is null)
            return;
        var server = Selected;
        if (_dialogs is not null
            && !await _dialogs.ConfirmAsync(
                Loc.F("Остановить сервер «{0}»?", server.Name),
                Loc.T("Игроки на сервере будут отключены, мир сохранится. Приглашение друзьям снимется."),
                Loc.T("Остановить")))
            return;
        await RunAsync(async () =>
        {
            StatusMessage = Loc.F("Останавливаем «{0}» и сохраняем мир…", server.Name);
            // Waits up to 30 seconds for an orderly shutdown, which saves the world. Only if that
            // fails is a forced kill offered.
            if (!await _servers.TryStopGracefullyAsync(server.Id, TimeSpan.FromSeconds(30), cancellationToken))
            {
                // Принудительно остановленный сервер мир не сохраняет —
                // сначала спросим владельца.
                if (_dialogs is not null
                    && !await _dialogs.ConfirmAsync(
                        Loc.F("Сервер «{0}» не остановился за 30 секунд", server.Name),
                        Loc.T("Завершить его принудительно? Несохранённые изменения мира могут потеряться. Можно подождать ещё и нажать «Остановить» снова."),
                        Loc.T("Завершить принудительно"), isDanger: true))
                {
                    // When the owner declines the kill, the invite is left in place because the
                    // server is still up.
                    StatusMessage = Loc.F("Сервер «{0}» ещё работает.", server.Name);
                    await RefreshAsync(cancellationToken);
                    return;
                }
                await _servers.KillAsync(server.Id, cancellationToken);
            }
            // Сервер остановлен — приглашение друзьям больше не нужно.
            await WithdrawInviteAsync(server.Profile, cancellationToken);
            StatusMessage = Loc.F("Сервер «{0}» остановлен, приглашение друзьям снято.", server.Name);
            await RefreshAsync(cancellationToken);
        });
    }

    [RelayCommand]
    private async Task InviteFriendsAsync(CancellationToken cancellationToken)
    {
        if (_servers is null || _worldSessions is null || Selected is null)
            return;

        var server = Selected;
        // Captured before RunAsync so the whitelist and the invite both use the same set, even if
        // ticks change meanwhile.
        var chosen = Friends.Where(friend => friend.IsInvited).ToArray();
        await RunAsync(async () =>
        {
            // The whitelist is rewritten as the owner plus every ticked friend, so unticked
            // friends are removed. Friends use their PlayerId in "D" GUID format as the id.
            await _servers.SetWhitelistAsync(server.Id, Me()
                .Concat(chosen.Select(friend => new ServerPlayer(friend.DisplayName, friend.PlayerId.ToString("D"), false, false, false)))
                .ToArray(), cancellationToken);
            // Старое приглашение снимаем и, если есть кого звать,
            // публикуем новое.
            await WithdrawInviteAsync(server.Profile, cancellationToken);
            string? key = null;
            // A new invite is published only when someone is chosen. Otherwise the key stays null,
            // and saving it clears the stored session key.
            if (chosen.Length > 0)
                key = await _worldSessions.PublishAsync(server.Name, AddressOf(server.Profile),
                    server.Profile.MinecraftVersion, chosen.Select(friend => friend.PlayerId).ToArray(), InviteLifetime, cancellationToken);
            await _servers.UpdateProfileAsync(server.Profile with { WorldSessionKey = key }, cancellationToken);
            StatusMessage = chosen.Length == 0
                ? Loc.T("Список допуска: только вы.")
                : Loc.F("Приглашены: {0}. Они увидят сервер в «Друзья» → «Серверы друзей» (12 часов).", string.Join(", ", chosen.Select(friend => friend.DisplayName)));
            await RefreshAsync(cancellationToken);
        });
    }

    [RelayCommand]
    private async Task SendCommandAsync(CancellationToken cancellationToken)
    {
        if (_servers is null || Selected is null || string.IsNullOrWhiteSpace(ConsoleCommand))
            return;
        // Leading spaces and slashes are removed, so "/say hi" is sent as "say hi" and "//op x" as
        // "op x".
        await _servers.SendCommandAsync(Selected.Id, ConsoleCommand.Trim().TrimStart('/'), cancellationToken);
        ConsoleCommand = string.Empty;
        // Re-reads the console right away so the command's output shows without waiting for the
        // next tick.
        await RefreshSelectedAsync();
    }

    /// <summary>
    /// Keeps every item's IsSelected flag in step with Selected, clears the console so the previous
    /// server's lines do not linger, and reloads the backups. The console refresh is started
    /// without being awaited.
    /// </summary>
    partial void OnSelectedChanged(LocalServerItemViewModel? value)
    {
        foreach (var server in Servers)
            server.IsSelected = server == value;
        OnPropertyChanged(nameof(HasSelected));
        OnPropertyChanged(nameof(OtherAddressesText));
        ConsoleLines.Clear();
        _ = RefreshSelectedAsync();
        LoadBackups();
    }

    /// <summary>
    /// The wizard's computed properties read WizardStep, so each one is re-announced here whenever
    /// the step changes.
    /// </summary>
    partial void OnWizardStepChanged(int value)
    {
        OnPropertyChanged(nameof(WizardTitle));
        OnPropertyChanged(nameof(IsNameStep));
        OnPropertyChanged(nameof(IsVersionStep));
        OnPropertyChanged(nameof(IsAccessStep));
        OnPropertyChanged(nameof(IsConfirmStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(IsNotLastStep));
        OnPropertyChanged(nameof(WizardSummary));
    }

    private async Task RefreshSelectedAsync()
    {
        if (_servers is null || Selected is null)
            return;
        try
        {
            var lines = await _servers.GetConsoleAsync(Selected.Id, CancellationToken.None);
            // The line count is the only change check. With 350 lines the view holds the last 300,
            // so the counts differ and the view is rebuilt on every call.
            if (lines.Count != ConsoleLines.Count)
            {
                ConsoleLines.Clear();
                foreach (var line in lines.TakeLast(300))
                    ConsoleLines.Add($"[{line.At:HH:mm:ss}] {line.Message}");
            }
            // The profile is re-read so the selected item's state, such as running or stopped,
            // stays current between full refreshes.
            var profile = (await _servers.GetProfilesAsync(CancellationToken.None)).FirstOrDefault(item => item.Id == Selected.Id);
            if (profile is not null)
                Selected.Update(profile);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Async void because it is an event handler. Its awaited refresh already absorbs the errors it
    /// expects.
    /// </summary>
    private async void OnConsoleTimerTick(object? sender, EventArgs e)
    {
        await RefreshSelectedAsync();
    }

    /// <summary>
    /// Revokes the stored invite key if one exists. A SocialException is ignored so that stopping
    /// or re-inviting still goes on when the revoke fails.
    /// </summary>
    private async Task WithdrawInviteAsync(LocalServerProfile profile, CancellationToken cancellationToken)
    {
        if (_worldSessions is null || string.IsNullOrWhiteSpace(profile.WorldSessionKey))
            return;
        try
        {
            await _worldSessions.RevokeAsync(profile.WorldSessionKey, cancellationToken);
        }
        catch (SocialException)
        {
        }
    }

    /// <summary>
    /// Passed to each list item as its click callback. Selection happens synchronously through the
    /// property setter.
    /// </summary>
    private Task SelectAsync(LocalServerItemViewModel server)
    {
        Selected = server;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the signed-in account as a single whitelist entry, or an empty list when no account
    /// is signed in.
    /// </summary>
    private IReadOnlyList<ServerPlayer> Me()
    {
        var account = _accounts?.Current;
        return account is null
            ? []
            : [new ServerPlayer(account.DisplayName, account.AccountId.ToString("D"), false, true, false)];
    }

    public static string AddressOf(LocalServerProfile profile)
    {
        var host = string.IsNullOrWhiteSpace(profile.PublicHostName) ? LanAddress() ?? "127.0.0.1" : profile.PublicHostName;
        return $"{host}:{profile.Port}";
    }

    /// <summary>
    /// Prefers the first non-virtual address and falls back to any address. On an empty sequence
    /// the default tuple has a null Address, which yields null.
    /// </summary>
    private static string? LanAddress() =>
        Addresses().FirstOrDefault(address => !address.IsVirtual).Address ?? Addresses().FirstOrDefault().Address;

    public static IReadOnlyList<string> VpnAddresses()
    {
        return Addresses().Where(address => address.IsVirtual).Select(address => address.Address).ToArray();
    }

    /// <summary>
    /// Lists IPv4 addresses of interfaces that are up and not loopback, skipping interfaces whose
    /// description or name matches a host-only marker. An interface counts as virtual when it
    /// matches a virtual marker or is not Ethernet or Wi-Fi. Physical interfaces come first, then
    /// those with an IPv4 gateway, and 169.254.x.x link-local addresses are dropped. The interfaces
    /// are enumerated afresh on every call.
    /// </summary>
    private static IEnumerable<(string Address, bool IsVirtual)> Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up
                              && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(network => !HostOnlyMarkers.Any(marker =>
                (network.Description + " " + network.Name).Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Select(network => (Network: network, Properties: network.GetIPProperties()))
            .Select(item => (
                item.Properties,
                IsVirtual: VirtualMarkers.Any(marker =>
                        (item.Network.Description + " " + item.Network.Name).Contains(marker, StringComparison.OrdinalIgnoreCase))
                    || item.Network.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet),
                Gateway: item.Properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork)))
            .OrderBy(item => item.IsVirtual)
            .ThenByDescending(item => item.Gateway)
            .SelectMany(item => item.Properties.UnicastAddresses
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork
                                  && !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(address => (address.Address.ToString(), item.IsVirtual)));
    }

    /// <summary>
    /// Matched as case-insensitive substrings of description plus name, so short markers such as
    /// "tap" also match any longer name that contains them.
    /// </summary>
    private static readonly string[] VirtualMarkers = ["vpn", "virtual", "tap", "tun", "radmin", "hamachi", "zerotier", "tailscale", "wireguard"];
    private static readonly string[] HostOnlyMarkers = ["hyper-v", "vethernet", "virtualbox", "vmware", "host-only", "wsl", "docker"];

    /// <summary>
    /// Clears the previous error, then runs the action. Only the listed exception types are turned
    /// into ErrorMessage; cancellation and any other exception propagate to the caller.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is SocialException or InvalidOperationException or IOException or HttpRequestException or UnauthorizedAccessException)
        {
            ErrorMessage = UserFacingError.Describe(ex);
        }
    }
}
