/*
 * Backs the page for one game build: it looks up the build by the requested id in the shared
 * instance list, loads what the page shows about it, and runs the page's actions. Those actions
 * are diagnostics, backups, crash reports, the crash-culprit search, optimization mods, export,
 * pinning, rename, duplicate and delete. Activation goes ActivateAsync, then Resolve, then
 * LoadDetailsAsync. Each change of Item clears results left from the previous build and raises the
 * derived flags by hand. A null optional service turns off the feature that needs it. Long actions
 * are guarded by an Is* flag that is reset in finally, and the command returns early while that
 * flag is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.Services.Storage;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Mods;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Launching;
using SyneNix.Infrastructure.Services.Minecraft.Mods;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>«Страница сборки»: всё об одной сборке — проверка, моды, миры, настройки.</summary>
public partial class BuildDetailsViewModel : PageViewModelBase, SyneNix.App.Services.PageHeader.IBreadcrumbTitle
{
    /// <summary>Название сборки — заголовок отметки в цепочке шапки.</summary>
    public string? BreadcrumbTitle => Item?.Name;

    /// <summary>
    /// Null when no pin service was supplied; CanPin, IsPinned and TogglePinAsync all treat that as
    /// "cannot pin".
    /// </summary>
    private readonly SidebarPinService? _pins;

    /// <summary>Сборку можно закрепить только тогда, когда она есть.</summary>
    public bool CanPin => _pins != null && Item != null;

    /// <summary>Закреплена ли эта сборка в шапке.</summary>
    public bool IsPinned => Item is { } item
        && (_pins?.IsPinned(SidebarPinKind.Build, item.Id.ToString("D")) ?? false);

    /// <summary>Подпись кнопки закрепления под текущее состояние.</summary>
    public string PinText => IsPinned ? Loc.T("Открепить") : Loc.T("Закрепить");

    /// <summary>Закрепить сборку в шапке или открепить.</summary>
    [RelayCommand]
    private Task TogglePinAsync()
    {
        // Without the service or a resolved build there is nothing to toggle; a completed task
        // keeps the command's async signature.
        if (_pins == null || Item is not { } item)
        {
            return Task.CompletedTask;
        }

        // The id is formatted with "D" (hyphenated, 36 characters), the same format IsPinned
        // queries with, so the key written here is the key read back; the display name goes along
        // with the pin.
        return _pins.ToggleAsync(
            SidebarPinKind.Build, item.Id.ToString("D"), item.Name, default);
    }

    /// <summary>
    /// CanPin, IsPinned and PinText are computed properties that raise nothing on their own; this
    /// runs when the pin service reports a change and when Item changes.
    /// </summary>
    private void NotifyPinChanged()
    {
        OnPropertyChanged(nameof(CanPin));
        OnPropertyChanged(nameof(IsPinned));
        OnPropertyChanged(nameof(PinText));
    }

    private readonly IModGroupStore? _groups;
    private readonly ICatalogService? _catalog;
    private readonly ISidebarNavigationService? _pages;
    private readonly string? _gameDirectory;
    private readonly ModsEditSession? _modsEdit;
    /// <summary>
    /// The shared play view model owns the instance list, launches and install state; this page
    /// reads builds from it rather than loading its own.
    /// </summary>
    private readonly PlayViewModel _play;
    /// <summary>
    /// Carries the instance id and section name, read again on every ActivateAsync.
    /// </summary>
    private readonly BuildPageRequest _request;
    /// <summary>
    /// Id of the build this page shows, copied from the request on activation; null makes Resolve
    /// clear Item.
    /// </summary>
    private Guid? _instanceId;
    /// <summary>
    /// Incremented at the start of each LoadDetailsAsync. A load that finds the counter moved on
    /// after an await stops, so results for an older build never land in the lists of a newer one.
    /// </summary>
    private int _loadVersion;

    private readonly BuildDiagnostics? _diagnostics;
    private readonly IInstanceBackupService? _backups;
    private readonly IDialogService? _dialogs;
    private readonly ICrashReportService? _crashReports;
    private readonly BuildModsService? _buildMods;
    private readonly IModBrowserService? _browser;

    /// <summary>Итоги проверки сборки, по одному на каждую проверку.</summary>
    public ObservableCollection<BuildCheckViewModel> Checks { get; } = new();

    /// <summary>Резервные копии этой сборки.</summary>
    public ObservableCollection<BuildBackupViewModel> Backups { get; } = new();

    /// <summary>
    /// Label and value rows for the overview (Minecraft version, loader, play time, last launch,
    /// folder), refilled by each LoadDetailsAsync.
    /// </summary>
    public ObservableCollection<BuildFactViewModel> Facts { get; } = new();

    /// <summary>Итог проверки сборки одной строкой.</summary>
    [ObservableProperty]
    public partial string? CheckSummary { get; private set; }

    /// <summary>Можно ли запускать проверку: нужна диагностика сборки.</summary>
    public bool CanCheck => _diagnostics != null;

    /// <summary>Проверяет сборку и подводит итог: найденные проблемы, замечания или «проблем не найдено».</summary>
    [RelayCommand]
    private async Task CheckBuildAsync()
    {
        // Returns early while a check is running, so repeated clicks never start a second pass
        // over the same Checks list.
        if (_diagnostics == null || Item is not { } item || IsChecking)
        {
            return;
        }

        // The flag, placeholder summary and cleared list are set before the await, so the page
        // shows progress at once.
        IsChecking = true;
        CheckSummary = Loc.T("Проверяем…");
        Checks.Clear();
        try
        {
            // Task.Run moves the diagnostics off the calling thread; the await resumes here before
            // Checks is touched.
            var checks = await Task.Run(() => _diagnostics.RunAsync(item.Id, CancellationToken.None));
            foreach (var check in checks)
            {
                Checks.Add(new BuildCheckViewModel(check));
            }

            // Problems outrank warnings in the summary. For example, 1 problem and 3 warnings give
            // the problem message with 1; 0 problems and 3 warnings give the remarks message with
            // 3; neither gives the all-clear text.
            var problems = checks.Count(check => check.Level == DiagnosticLevel.Problem);
            var warnings = checks.Count(check => check.Level == DiagnosticLevel.Warning);
            CheckSummary = problems > 0
                ? Loc.F("Найдено проблем: {0}. Исправьте их и запустите сборку снова.", problems)
                : warnings > 0
                    ? Loc.F("Проблем не найдено, есть замечания: {0}.", warnings)
                    : Loc.T("Проблем не найдено. Если игра всё равно не запускается, откройте консоль игры и отправьте лог в поддержку.");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException or HttpRequestException)
        {
            // Only I/O, access, invalid-state and HTTP failures become a summary line; any other
            // exception leaves the command after finally clears the flag.
            CheckSummary = Loc.T("Проверка не завершилась: ") + error.Message;
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>Есть ли уже хоть одна резервная копия этой сборки.</summary>
    public bool HasBackups => Backups.Count > 0;

    /// <summary>Можно ли создавать копии: нужен сервис резервных копий.</summary>
    public bool CanBackup => _backups != null;

    /// <summary>Сохраняет резервную копию этой сборки. Пока игра этой сборки запущена, копия не делается.</summary>
    [RelayCommand]
    private async Task CreateBackupAsync()
    {
        // Both this command and RestoreBackupAsync return early while IsBackingUp is set.
        if (_backups == null || Item is not { } item || IsBackingUp)
        {
            return;
        }

        // A running game of this build is refused before the flag is set, so only the status
        // message changes.
        if (_play.IsBuildBusy(item))
        {
            BackupStatus = Loc.T("Игра этой сборки запущена — закройте её, чтобы копия получилась целой.");
            return;
        }

        IsBackingUp = true;
        BackupStatus = Loc.T("Сохраняем копию…");
        try
        {
            // The "manual" tag and the build folder are passed to the backup service. A null
            // result means it found nothing to copy, and that is reported instead of a path.
            var backup = await Task.Run(() => _backups.CreateAsync(
                item.Id, item.Profile.Instance.Directory, "manual", null, CancellationToken.None));
            BackupStatus = backup == null
                ? Loc.T("Копировать нечего: в сборке ещё нет миров и настроек.")
                : Loc.F("Копия сохранена: {0}", backup.Path);
            // The list is reloaded only after a successful call; on a caught failure Backups keeps
            // its previous content.
            await LoadBackupsAsync(item.Id);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            BackupStatus = Loc.T("Копия не сохранена: ") + error.Message;
        }
        finally
        {
            IsBackingUp = false;
        }
    }

    /// <summary>Восстанавливает сборку из копии после подтверждения; прежнее состояние сохраняется отдельной
    /// копией.</summary>
    private async Task RestoreBackupAsync(BuildBackupViewModel backup)
    {
        // Needs both the backup service and dialogs, because a restore is always confirmed first.
        if (_backups == null || _dialogs == null || Item is not { } item || IsBackingUp)
        {
            return;
        }

        if (_play.IsBuildBusy(item))
        {
            BackupStatus = Loc.T("Игра этой сборки запущена — закройте её, чтобы восстановить копию.");
            return;
        }

        // The dialog lists the backup details and the build folder; nothing changes unless the
        // user confirms.
        var confirm = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.F("Восстановить копию от {0}?", backup.Title),
            Message = Loc.T("Миры из копии заменят миры с теми же названиями, файлы настроек будут перезаписаны; другие миры останутся. Перед этим текущие миры и настройки сохраняются отдельной копией."),
            Details = [backup.Details, Loc.F("Папка сборки: {0}", item.Profile.Instance.Directory)],
            ConfirmText = Loc.T("Восстановить"),
            IsDanger = true
        });
        if (!confirm.Confirmed)
        {
            return;
        }

        IsBackingUp = true;
        BackupStatus = Loc.T("Восстанавливаем копию…");
        try
        {
            // The service returns the names of restored worlds. An empty list is reported as a
            // settings-only restore; otherwise the names are joined with commas.
            var worlds = await Task.Run(() => _backups.RestoreAsync(
                item.Id, item.Profile.Instance.Directory, backup.Backup, CancellationToken.None));
            BackupStatus = worlds.Count == 0
                ? Loc.T("Копия восстановлена: настройки возвращены. Прежнее состояние сохранено отдельной копией.")
                : Loc.F("Копия восстановлена, миры: {0}. Прежнее состояние сохранено отдельной копией.", string.Join(", ", worlds));
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            // Besides the failures handled for backups, InvalidDataException also becomes a status
            // line here.
            BackupStatus = Loc.T("Копия не восстановлена: ") + error.Message;
        }
        finally
        {
            IsBackingUp = false;
        }

        // Runs after the finally whether the restore succeeded or failed, so worlds, backups and
        // the folder summary are re-read from disk.
        await LoadDetailsAsync(CancellationToken.None);
    }

    /// <summary>Перечитывает список копий заново.</summary>
    private async Task LoadBackupsAsync(Guid instanceId)
    {
        // Clearing first and re-listing drops rows for backups that no longer exist; each row gets
        // RestoreBackupAsync as its restore callback.
        Backups.Clear();
        if (_backups != null)
        {
            foreach (var backup in await _backups.ListAsync(instanceId, CancellationToken.None))
            {
                Backups.Add(new BuildBackupViewModel(backup, RestoreBackupAsync));
            }
        }

        // HasBackups is computed from the collection, so it is raised explicitly after the list is
        // rebuilt.
        OnPropertyChanged(nameof(HasBackups));
    }

    /// <summary>Можно ли отправлять отчёт: нужны сервис отчётов, диалоги и сама сборка.</summary>
    public bool CanSendCrashReport => _crashReports != null && _dialogs != null && Item != null;

    /// <summary>Собирает отчёт о падении, показывает, что в него войдёт, и после подтверждения отправляет
    /// его в поддержку.</summary>
    [RelayCommand]
    private async Task SendCrashReportAsync()
    {
        if (_crashReports == null || _dialogs == null || Item is not { } item || IsSendingCrashReport)
        {
            return;
        }

        IsSendingCrashReport = true;
        try
        {
            // The report is assembled before the dialog so its parts and size can be shown;
            // nothing is submitted unless the user confirms.
            var report = await _crashReports.BuildAsync(item.Profile.Instance.Directory, item.Name, CancellationToken.None);
            // The size line divides the diagnostics length by 1024 and keeps at most one decimal:
            // a length of 1536 shows as 1.5.
            var answer = await _dialogs.ShowAsync(new DialogRequest
            {
                Title = Loc.T("Отправить отчёт о падении в поддержку?"),
                Message = report.HasCrashReport
                    ? Loc.T("Будет создано обращение в поддержку CalbeTia с отчётом о сбое и журналом игры. Перед отправкой убраны токены, пароли, адреса почты и IP, имя пользователя Windows.")
                    : Loc.T("Отчёта о сбое в сборке нет — будет отправлен только конец журнала игры. Перед отправкой убраны токены, пароли, адреса почты и IP, имя пользователя Windows."),
                Details =
                [
                    .. report.Parts.Select(part => "• " + part),
                    Loc.F("Объём: {0:0.#} КБ.", report.Diagnostics.Length / 1024d)
                ],
                InputLabel = Loc.T("Что случилось (необязательно)"),
                InputMaxLength = 500,
                ConfirmText = Loc.T("Отправить отчёт")
            });
            if (!answer.Confirmed)
            {
                return;
            }

            CrashReportStatus = Loc.T("Отправляем отчёт…");
            // The optional text typed in the dialog, capped at 500 characters by the dialog
            // request, goes with the report; the returned ticket is shown in the status.
            var ticket = await _crashReports.SubmitAsync(report, answer.Text, CancellationToken.None);
            CrashReportStatus = Loc.F(
                "Отчёт отправлен, обращение {0}. Ответ поддержки появится на сайте CalbeTia в разделе «Поддержка».", ticket);
        }
        catch (CrashReportException error)
        {
            // Only CrashReportException becomes a status message; other exceptions leave the
            // command after finally clears the busy flag.
            CrashReportStatus = error.Message;
        }
        finally
        {
            IsSendingCrashReport = false;
        }
    }

    /// <summary>Искать виновника вылета можно только у сборки с загрузчиком модов.</summary>
    public bool CanFindCulprit => _dialogs != null && Item != null
        && !string.Equals(Item.Profile.Instance.Loader, "vanilla", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ищет мод, из-за которого игра вылетает: запускает игру несколько раз, каждый раз с частью
    /// модов, и по сбоям сужает круг. Запускается только по кнопке и после подтверждения.</summary>
    [RelayCommand]
    private async Task FindCulpritAsync()
    {
        // The flag is checked here but set only after the start dialog, so reading mods and
        // suspects happens without a busy state.
        if (_dialogs == null || Item is not { } item || IsSearchingCulprit)
        {
            return;
        }

        var directory = item.Profile.Instance.Directory;
        // Reads the jars of the build's mods folder off the calling thread; with no jars there is
        // nothing to narrow down.
        var jars = await Task.Run(() => ModJars.Read(Path.Combine(directory, "mods")));
        if (jars.Count == 0)
        {
            CulpritStatus = Loc.T("В папке mods нет модов — искать виновника не из чего.");
            return;
        }

        // Crash suspects found in the build folder seed the search; suspects without a file name
        // are dropped by OfType<string>().
        var suspects = await Task.Run(() => CrashSuspects.Find(directory, null));
        // CulpritSearch holds the whole search state used below: the mods to keep next, the step
        // counter, the bound on remaining launches, the outcome and the culprit.
        var search = new CulpritSearch(jars, suspects.Select(suspect => suspect.FileName).OfType<string>());
        var start = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Найти мод, из-за которого игра вылетает?"),
            Message = Loc.T("Лаунчер запустит игру несколько раз, каждый раз только с частью модов, и по сбоям найдёт виновника. Если игра запустилась — дождитесь главного меню и закройте её обычным способом (не через диспетчер задач). После каждого запуска моды возвращаются на место."),
            Details =
            [
                Loc.F("Модов: {0}; групп с учётом зависимостей: {1}.", jars.Count, search.TotalGroups),
                Loc.F("Запусков: не больше {0}.", search.StepsLeft)
            ],
            ConfirmText = Loc.T("Начать поиск")
        });
        if (!start.Confirmed)
        {
            return;
        }

        IsSearchingCulprit = true;
        try
        {
            // Each pass launches once with KeepNow, reports whether the game crashed, then asks
            // before the next launch. The loop ends when the search leaves Asking, a launch fails
            // or the user stops.
            while (search.Outcome == CulpritOutcome.Asking)
            {
                // An empty keep set means a launch without any mods, which gets its own status
                // text.
                var keep = search.KeepNow;
                CulpritStatus = keep.Count == 0
                    ? Loc.F("Запуск {0}: игра без модов…", search.Step + 1)
                    : Loc.F("Запуск {0}: игра с частью модов ({1} из {2})…", search.Step + 1, keep.Count, jars.Count);
                var trial = await _play.RunTrialAsync(item, new SafeLaunchOptions(true, false, false, keep));
                // A trial that could not run tells nothing about the mods, so the search stops
                // without reporting it; only Crashed counts as a crash.
                if (trial.Outcome == PlayViewModel.TrialOutcome.Failed)
                {
                    CulpritStatus = Loc.T("Поиск остановлен: ") + trial.Message;
                    return;
                }

                var crashed = trial.Outcome == PlayViewModel.TrialOutcome.Crashed;
                search.Report(crashed);
                // The continue dialog is skipped after the step that settles the search, so the
                // result is shown once.
                if (search.Outcome != CulpritOutcome.Asking)
                {
                    break;
                }

                var next = await _dialogs.ShowAsync(new DialogRequest
                {
                    Title = crashed ? Loc.T("Игра вылетела") : Loc.T("Игра работала без сбоя"),
                    Message = Loc.T("Продолжить поиск? Моды уже вернулись на место."),
                    Details = [Loc.F("Осталось запусков: не больше {0}.", search.StepsLeft)],
                    ConfirmText = Loc.T("Следующий запуск"),
                    CancelText = Loc.T("Остановить поиск")
                });
                if (!next.Confirmed)
                {
                    // Stopping leaves the search unfinished; the finally below still clears
                    // IsSearchingCulprit.
                    CulpritStatus = Loc.T("Поиск остановлен. Моды на месте.");
                    return;
                }
            }

            // Found lists the culprit names joined with commas; any other settled outcome is
            // reported as a crash that happens without mods.
            CulpritStatus = search.Outcome == CulpritOutcome.Found
                ? Loc.F("Похоже, сбой вызывает: {0}. Обновите или уберите этот мод и проверьте игру.", string.Join(", ", search.Culprit))
                : Loc.T("Игра вылетает и без модов — дело не в модах. Нажмите «Проверить» выше или отправьте лог из консоли игры в поддержку.");
            await _dialogs.ShowAsync(new DialogRequest
            {
                Title = Loc.T("Поиск закончен"),
                Message = CulpritStatus,
                ConfirmText = Loc.T("Понятно"),
                CancelText = Loc.T("Закрыть")
            });
        }
        finally
        {
            IsSearchingCulprit = false;
        }
    }

    /// <summary>Группы модов сборки.</summary>
    public ObservableCollection<BuildModGroupViewModel> ModGroups { get; } = new();

    /// <summary>Отдельные файлы модов сборки.</summary>
    public ObservableCollection<BuildFileViewModel> ModFiles { get; } = new();

    /// <summary>Миры сборки.</summary>
    public ObservableCollection<BuildFileViewModel> Worlds { get; } = new();

    /// <summary>
    /// Only the play view model and the request are required. The cloud-saves view model is built
    /// first, and its WorldsChanged event reloads the page.
    /// </summary>
    public BuildDetailsViewModel(PlayViewModel play, BuildPageRequest request, IModGroupStore? groups = null, ICatalogService? catalog = null, ISidebarNavigationService? pages = null, AppPaths? paths = null, ModsEditSession? modsEdit = null, BuildDiagnostics? diagnostics = null, IInstanceBackupService? backups = null, IDialogService? dialogs = null, SidebarPinService? pins = null, BuildModsService? buildMods = null, IModBrowserService? browser = null, ICrashReportService? crashReports = null, SyneNix.Core.Services.CloudSaves.ICloudSavesClient? cloudSaves = null)
    {
        Cloud = new BuildCloudSavesViewModel(cloudSaves, dialogs);
        // The handler cannot await, so the reload is fire-and-forget; LoadDetailsAsync's version
        // counter drops an older load still running.
        Cloud.WorldsChanged += (_, _) => _ = LoadDetailsAsync(CancellationToken.None);
        _crashReports = crashReports;
        _buildMods = buildMods;
        _browser = browser;
        _pins = pins;
        // Pin changes made anywhere raise this page's pin properties, so the button text follows.
        if (pins != null)
        {
            pins.Changed += (_, _) => NotifyPinChanged();
        }
        _backups = backups;
        _dialogs = dialogs;
        _diagnostics = diagnostics;
        _modsEdit = modsEdit;
        _play = play;
        _request = request;
        _groups = groups;
        _catalog = catalog;
        _pages = pages;
        _gameDirectory = paths?.GameDirectory;
        // Пока сборка не выбрана, заголовок — просто «Сборка».
        Title = Loc.T("Сборка");
        // Watching the shared list lets Item be looked up again when the list is rebuilt or the
        // build removed.
        _play.Instances.CollectionChanged += OnInstancesChanged;
        // Tab titles include counts, so each collection change raises its title.
        ModFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ModsTabText));
        Worlds.CollectionChanged += (_, _) => OnPropertyChanged(nameof(WorldsTabText));
        Backups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(BackupsTabText));
    }

    /// <summary>
    /// Creates empty play and request objects and leaves every optional service null, so every Can*
    /// flag is false.
    /// </summary>
    protected BuildDetailsViewModel()
    {
        // Конструктор для дизайн-тайма.
        Cloud = new BuildCloudSavesViewModel(null, null);
        _play = new PlayViewModel();
        _request = new BuildPageRequest();
        Title = Loc.T("Сборка");
    }

    /// <summary>Миры сборки в облаке.</summary>
    public BuildCloudSavesViewModel Cloud { get; }

    public PlayViewModel Play => _play;

    /// <summary>
    /// The build shown, or null while no id is set or the id is not in the instance list; its
    /// change handlers swap event subscriptions and reset per-build state.
    /// </summary>
    [ObservableProperty]
    public partial InstanceItemViewModel? Item { get; private set; }

    /// <summary>0 «Обзор»: запуск и проверка; 1 «Моды»; 2 «Миры»; 3 «Копии»; 4 «Настройки».</summary>
    [ObservableProperty]
    private int _sectionIndex;

    public static readonly IReadOnlyList<string> Sections =
        [Loc.T("Обзор"), Loc.T("Моды"), Loc.T("Миры"), Loc.T("Настройки")];

    [ObservableProperty]
    public partial bool IsLoadingDetails { get; private set; }

    /// <summary>Одна строка про папку сборки: модов и занятый объём.</summary>
    [ObservableProperty]
    public partial string? FolderSummary { get; private set; }

    public bool IsMissing => Item == null;

    public bool HasItem => Item != null;

    public bool IsOverview => SectionIndex == 0;

    /// <summary>Запущена ли сейчас игра этой сборки.</summary>
    private bool IsItemRunning()
    {
        return Item?.IsRunning ?? false;
    }

    /// <summary>
    /// Busy flags such as this one are set by their command before the work and reset in finally;
    /// the command returns early while its flag is true.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChecking { get; private set; }

    [ObservableProperty]
    public partial bool IsBackingUp { get; private set; }

    [ObservableProperty]
    public partial string? BackupStatus { get; private set; }

    /// <summary>Подсказка про то, что копия вообще двигает, сказанная до нажатия кнопки.</summary>
    public string BackupHint => Loc.F(
        "Миры и настройки копируются перед удалением сборки с файлами, удалением модов и обновлением сборки сервера. Хранятся {0} последних копий — в папке лаунчера, а не сборки.",
        5);

    [ObservableProperty]
    public partial bool IsSendingCrashReport { get; private set; }

    [ObservableProperty]
    public partial string? CrashReportStatus { get; private set; }

    [ObservableProperty]
    public partial bool IsSearchingCulprit { get; private set; }

    [ObservableProperty]
    public partial string? CulpritStatus { get; private set; }

    /// <summary>Разделы сборки рисует таб-бар под заголовком.</summary>
    public bool IsMods => SectionIndex == 1;

    public bool IsWorlds => SectionIndex == 2;

    public bool IsBackups => SectionIndex == 3;

    public bool IsSettings => SectionIndex == 4;

    /// <summary>Заголовок вкладки «Моды» вместе с числом модов сборки.</summary>
    public string ModsTabText => ModFiles.Count > 0 ? Loc.F("Моды · {0}", ModFiles.Count) : Loc.T("Моды");

    /// <summary>Заголовок вкладки «Миры» вместе с числом миров.</summary>
    public string WorldsTabText => Worlds.Count > 0 ? Loc.F("Миры · {0}", Worlds.Count) : Loc.T("Миры");

    /// <summary>Заголовок вкладки «Копии» вместе с их числом.</summary>
    public string BackupsTabText => Backups.Count > 0 ? Loc.F("Копии · {0}", Backups.Count) : Loc.T("Копии");

    /// <summary>
    /// Install state comes from the play view model. The badges combine it with ErrorMessage:
    /// installed with no error shows ready, not installed with no error shows download, and any
    /// error shows neither of the two.
    /// </summary>
    public bool IsInstalled => Item != null && _play.IsBuildInstalled(Item);

    public bool HasProblem => !string.IsNullOrEmpty(Item?.ErrorMessage);

    public bool IsReadyBadge => IsInstalled && !HasProblem;

    public bool IsDownloadBadge => !IsInstalled && !HasProblem;

    public string InstallBadgeText => PlayViewModel.BadgeText(IsInstalled, HasProblem, Loc.T("Файлы установлены"));

    /// <summary>
    /// Called when the item's ErrorMessage changes; the badge properties are computed and need
    /// explicit notification.
    /// </summary>
    private void NotifyBadge()
    {
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(IsReadyBadge));
        OnPropertyChanged(nameof(IsDownloadBadge));
        OnPropertyChanged(nameof(InstallBadgeText));
    }

    /// <summary>Кнопка проверки в шапке «Страница сборки»: открывает «Обзор» и запускает проверку сборки.</summary>
    [RelayCommand]
    private async Task CheckFromHeaderAsync()
    {
        // Setting SectionIndex raises the tab flags first; the check runs through the generated
        // command, so its IsChecking guard still applies.
        SectionIndex = 0;
        await CheckBuildCommand.ExecuteAsync(null);
    }

    /// <summary>Описание сервера сборки из каталога.</summary>
    [ObservableProperty]
    public partial string? ServerDescription { get; private set; }

    /// <summary>Факты о сервере, на котором держится сборка: для обычной сборки список пуст.</summary>
    public ObservableCollection<BuildFactViewModel> ServerFacts { get; } = new();

    public bool HasServerFacts => ServerFacts.Count > 0;

    public bool HasModGroups => ModGroups.Count > 0;

    public bool HasModFiles => ModFiles.Count > 0;

    /// <summary>
    /// True only when the build has neither mod groups nor mod files.
    /// </summary>
    public bool HasNoMods => !HasModGroups && !HasModFiles;

    public bool HasWorlds => Worlds.Count > 0;

    /// <summary>Почему список модов этой сборки не редактируется в лаунчере; null — редактируется.</summary>
    public string? ModsEditRefusal => Item is { } build ? BuildModsService.RefusalFor(build.Profile.Instance) : null;

    /// <summary>
    /// Editing needs a build whose profile the mods service does not refuse, plus a mods edit
    /// session.
    /// </summary>
    public bool CanEditMods => Item != null && ModsEditRefusal == null && _modsEdit != null;

    /// <summary>Открывает редактор модов прямо у этой сборки.</summary>
    [RelayCommand]
    private Task EditModsAsync()
    {
        // Item is read once, so the checks and the session use the same build.
        var build = Item;
        if (build == null || _modsEdit == null || _pages == null || ModsEditRefusal != null)
        {
            return Task.CompletedTask;
        }

        // The session is started before navigating, so the mods page opens already bound to this
        // build id.
        _modsEdit.Begin(build.Id);
        return _pages.NavigateAsync("mods", default);
    }

    [ObservableProperty]
    public partial bool IsOptimizing { get; private set; }

    [ObservableProperty]
    public partial bool HasOptimization { get; private set; }

    [ObservableProperty]
    public partial string? OptimizationStatus { get; private set; }

    /// <summary>
    /// Optimization edits the mods list and asks for confirmation, so it needs editing plus the
    /// mods service and dialogs.
    /// </summary>
    public bool CanOptimize => CanEditMods && _buildMods != null && _dialogs != null;

    /// <summary>Подбирает моды оптимизации, подходящие версии и загрузчику сборки, и после подтверждения
    /// добавляет выбранные в список модов сборки. Ничего не скачивает —
    /// моды скачаются при следующем запуске.</summary>
    [RelayCommand]
    private async Task OptimizeAsync()
    {
        var build = Item;
        // CanOptimize covers the null-forgiving uses of _buildMods and _dialogs below.
        if (build == null || !CanOptimize || IsOptimizing)
        {
            return;
        }

        IsOptimizing = true;
        OptimizationStatus = Loc.T("Проверяем, какие моды подходят этой сборке…");
        try
        {
            // The inner try maps failures to a status message; the outer finally clears
            // IsOptimizing on every path, including the early returns.
            try
            {
                var instance = build.Profile.Instance;
                // The current entries are passed so the service can judge each candidate against
                // what the build already lists.
                var current = (await _buildMods!.GetEntriesAsync(build.Profile, default))
                    .Select(entry => entry.Entry).ToArray();
                var candidates = await _buildMods.CheckOptimizationAsync(
                    instance.MinecraftVersion, instance.Loader, instance.Directory, current, default);
                // A candidate with a Reason cannot be added. When every candidate has one, the
                // reasons are joined into the status, each with one trailing period. An empty
                // candidate list also passes All and yields just the leading phrase.
                if (candidates.All(candidate => candidate.Reason != null))
                {
                    // Добавлять нечего — одна общая строка с причинами.
                    OptimizationStatus = Loc.T("Добавить нечего. ")
                        + string.Join(" ", candidates.Select(candidate =>
                            candidate.Entry.Name + ": " + candidate.Reason!.TrimEnd('.') + "."));
                    return;
                }

                // Each candidate becomes a checkbox keyed by its project id; candidates with a
                // Reason are still listed, with the reason attached.
                var confirm = await _dialogs!.ShowAsync(new DialogRequest
                {
                    Title = Loc.F("Оптимизировать «{0}»?", build.Name),
                    Message = Loc.F(
                        "Эти моды прибавят FPS и сэкономят память в {0} {1}. Они попадут в список модов сборки и скачаются с Modrinth при следующем запуске.",
                        build.LoaderText, instance.MinecraftVersion),
                    Checks = candidates.Select(candidate => new DialogCheck(
                        candidate.Entry.ProjectId, candidate.Entry.Name,
                        candidate.Purpose, candidate.Reason, candidate.SelectedByDefault)).ToArray(),
                    ConfirmText = Loc.T("Добавить в сборку")
                });
                // The progress text is cleared once the dialog closes, whatever the answer.
                OptimizationStatus = null;
                if (!confirm.Confirmed)
                {
                    return;
                }

                // Null CheckedIds counts as nothing chosen, and an empty selection returns without
                // touching the list. Example: three candidates with two ticked adds two entries
                // and reports 2.
                var chosen = confirm.CheckedIds ?? Array.Empty<string>();
                var entries = candidates.Where(candidate => chosen.Contains(candidate.Entry.ProjectId))
                    .Select(candidate => candidate.Entry).ToArray();
                if (entries.Length == 0)
                {
                    return;
                }

                await _buildMods.AddOptimizationAsync(build.Profile, entries, default);
                // Instances and details are reloaded before the message, so the page reflects the
                // changed list.
                await ReloadAfterOptimizationAsync();
                OptimizationStatus = Loc.F(
                    "Добавлено модов: {0}. Они скачаются при следующем запуске.", entries.Length);
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                OptimizationStatus = Loc.T("Не удалось изменить список модов сборки: нет доступа к папке данных лаунчера или диск заполнен.");
            }
        }
        finally
        {
            IsOptimizing = false;
        }
    }

    /// <summary>Убирает моды оптимизации из списка сборки после подтверждения; моды, добавленные
    /// пользователем, остаются.</summary>
    [RelayCommand]
    private async Task RemoveOptimizationAsync()
    {
        var build = Item;
        if (build == null || !CanOptimize || IsOptimizing)
        {
            return;
        }

        IsOptimizing = true;
        try
        {
            // The entries are read before confirming so the dialog can list them and the final
            // message can count them.
            var entries = await _buildMods!.GetOptimizationEntriesAsync(build.Profile, default);
            var confirm = await _dialogs!.ShowAsync(new DialogRequest
            {
                Title = Loc.F("Убрать оптимизацию из «{0}»?", build.Name),
                Message = Loc.T(
                    "Эти моды уйдут из списка сборки, файлы уберутся из папки mods при следующем запуске. Перед этим лаунчер сделает копию миров. Моды, которые вы добавили сами, останутся."),
                Details = entries.Select(entry => entry.Name).ToArray(),
                ConfirmText = Loc.T("Убрать")
            });
            if (!confirm.Confirmed)
            {
                return;
            }

            await _buildMods.RemoveOptimizationAsync(build.Profile, default);
            await ReloadAfterOptimizationAsync();
            OptimizationStatus = Loc.F(
                "Убрано модов: {0}. Файлы уберутся из папки mods при следующем запуске.", entries.Count);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            OptimizationStatus = Loc.T("Не удалось изменить список модов сборки: нет доступа к папке данных лаунчера или диск заполнен.");
        }
        finally
        {
            IsOptimizing = false;
        }
    }

    /// <summary>Перечитывает сборки и данные страницы после изменения списка модов.</summary>
    private async Task ReloadAfterOptimizationAsync()
    {
        // Instances are reloaded first, and the Item object may be new afterwards; Resolve finds
        // it by id before details load for it.
        await _play.ActivateInstancesAsync(CancellationToken.None);
        Resolve();
        await LoadDetailsAsync(CancellationToken.None);
    }

    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // The request is read on each activation, so the same page object can be reopened for
        // another build or section.
        _instanceId = _request.InstanceId;
        // Unknown or null section names fall back to the overview; for example, "worlds" selects
        // index 2.
        SectionIndex = _request.Section switch
        {
            "mods" => 1,
            "worlds" => 2,
            "backups" => 3,
            "settings" => 4,
            _ => 0
        };
        // Activating instances before Resolve makes the id be looked up in the current list.
        await _play.ActivateInstancesAsync(cancellationToken);
        Resolve();
        // «Сбросить» перед выходом; здесь то же самое на случай, если выход не дошёл до конца.
        Item?.RevertSettings();
        await LoadDetailsAsync(cancellationToken);
        if (IsWorlds && Cloud.IsAvailable && Item != null)
        {
            // Не ждём ответа: облако может быть недоступно, страница не должна из-за этого не открыться.
            _ = Cloud.RefreshAsync(CancellationToken.None);
        }
    }

    private void Resolve()
    {
        // A missing id and an id absent from the list both give null, which the page shows as a
        // missing build.
        Item = _instanceId == null
            ? null
            : _play.Instances.FirstOrDefault(item => item.Id == _instanceId);
    }

    private void OnInstancesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Nothing to do while no id is set or the current Item object is still in the list;
        // otherwise the build was replaced or removed and is looked up again by id.
        if (_instanceId is not { } id
            || (Item != null && _play.Instances.Contains(Item)))
        {
            return;
        }

        Resolve();
    }

    /// <summary>
    /// Moves the property-change subscription to the new item, so only the shown build's changes
    /// reach this page and the old item no longer calls back here.
    /// </summary>
    partial void OnItemChanged(InstanceItemViewModel? oldValue, InstanceItemViewModel? newValue)
    {
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= OnItemPropertyChanged;
        }

        if (newValue != null)
        {
            newValue.PropertyChanged += OnItemPropertyChanged;
        }
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ErrorMessage affects the badges; other item changes are ignored here.
        if (e.PropertyName == nameof(InstanceItemViewModel.ErrorMessage))
        {
            NotifyBadge();
        }
    }

    [RelayCommand]
    private Task BackAsync()
    {
        // With no navigation service the command completes without doing anything.
        return _pages?.NavigateAsync("builds", default) ?? Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RenameAsync()
    {
        if (Item is { } build)
        {
            await _play.RenameInstanceAsync(build);
        }
    }

    [RelayCommand]
    private async Task DuplicateAsync()
    {
        if (Item is { } build)
        {
            await _play.DuplicateInstanceAsync(build);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Item is not { } build)
        {
            return;
        }

        // The page leaves only when no instance with this id remains afterwards; if the build is
        // still listed, the page stays.
        await _play.DeleteInstanceAsync(build);
        if (_play.Instances.All(other => other.Id != build.Id))
        {
            await BackAsync();
        }
    }

    [RelayCommand]
    private Task ReloadAsync()
    {
        // Reuses the full load; the version counter discards any load still running.
        return LoadDetailsAsync(CancellationToken.None);
    }

    /// <summary>Можно ли экспортировать список модов сборки.</summary>
    public bool CanExport => _buildMods != null && _browser != null && Item != null;

    /// <summary>Перед выбором папки проверяет, что в списке модов сборки есть хоть что-то; если нет —
    /// сообщает об этом вместо экспорта.</summary>
    public async Task<bool> HasSomethingToExportAsync()
    {
        var build = Item;
        if (build == null || _buildMods == null)
        {
            return false;
        }

        // An empty list sets an explanatory ExportStatus and returns false; a non-empty one clears
        // the status and returns true.
        var empty = (await _buildMods.GetEntriesAsync(build.Profile, CancellationToken.None)).Count == 0;
        ExportStatus = empty ? Loc.T("В списке модов сборки ничего нет — экспортировать нечего.") : null;
        return !empty;
    }

    /// <summary>Сохраняет список модов сборки файлом набора в выбранную папку;
    /// в итоге сказано, что из папки сборки в файл не попало.</summary>
    public async Task ExportToAsync(string path)
    {
        var build = Item;
        if (build == null || _buildMods == null || _browser == null)
        {
            return;
        }

        try
        {
            var instance = build.Profile.Instance;
            // Duplicates are removed by source and lower-cased project id, so entries "Abc" and
            // "abc" from the same source are exported once.
            var entries = (await _buildMods.GetEntriesAsync(build.Profile, CancellationToken.None))
                .Select(entry => entry.Entry)
                .DistinctBy(entry => (entry.Source, entry.ProjectId.ToLowerInvariant()))
                .ToArray();
            // A new group with a fresh id and the current UTC time wraps the entries and carries
            // the build's name, version and loader.
            var group = new ModGroup(Guid.NewGuid(), instance.Name, Loc.F("Моды сборки «{0}»", instance.Name),
                instance.MinecraftVersion, instance.Loader, DateTimeOffset.UtcNow, entries);
            var file = await _browser.ExportGroupAsync(group, path, CancellationToken.None);
            // Losses are computed from the build folder after the file is written; an empty list
            // gives the plain success message.
            var losses = await Task.Run(() => ExportLosses(instance.Directory, entries.Length));
            ExportStatus = losses.Count == 0
                ? Loc.F("Сборка сохранена: {0}", file)
                : Loc.F("Сборка сохранена: {0}. Не вошло: {1}", file, string.Join(" ", losses));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are reported; the status then starts with the not-saved
            // phrase.
            ExportStatus = Loc.T("Сборка не сохранена: ") + error.Message;
        }
    }

    [ObservableProperty]
    public partial string? ExportStatus { get; private set; }

    /// <summary>Что из папки сборки не попадёт в экспорт: миры, настройки, файлы в mods, добавленные вручную,
    /// наборы ресурсов и шейдеры.</summary>
    public static IReadOnlyList<string> ExportLosses(string directory, int listed)
    {
        // Each category adds at most one line. Example: saves with 2 folders, a config folder, 5
        // jars of which 3 are in the installed-mods ledger, and a non-empty resourcepacks folder
        // give four lines: worlds 2, settings, manual files 2 and resource packs.
        var losses = new List<string>();
        var saves = Path.Combine(directory, "saves");
        // Every subfolder of saves is counted here, while ReadWorlds also requires level.dat.
        var worlds = Directory.Exists(saves) ? Directory.GetDirectories(saves).Length : 0;
        if (worlds > 0)
        {
            losses.Add(Loc.F("Миры: {0} — не передаются (для них есть «Миры» → «Создать копию»).", worlds));
        }

        if (Directory.Exists(Path.Combine(directory, "config")) || File.Exists(Path.Combine(directory, "options.txt")))
        {
            losses.Add(Loc.T("Настройки игры и модов (config, options.txt) — не передаются."));
        }

        // Ledger paths are reduced to file names and compared case-insensitively; a jar counts as
        // manual only when no ledger entry has its name.
        var tracked = InstalledModsLedger.Read(directory)
            .Select(path => Path.GetFileName(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mods = Path.Combine(directory, "mods");
        var manual = Directory.Exists(mods)
            ? Directory.GetFiles(mods, "*.jar").Count(file => !tracked.Contains(Path.GetFileName(file)))
            : 0;
        if (manual > 0)
        {
            losses.Add(Loc.F("Файлы в mods, добавленные вручную: {0} — не передаются (их нет в каталогах).", manual));
        }

        foreach (var (folder, title) in new[] { ("resourcepacks", Loc.T("Наборы ресурсов")), ("shaderpacks", Loc.T("Шейдеры")) })
        {
            var path = Path.Combine(directory, folder);
            // A folder counts only when it exists and holds at least one file or subfolder.
            if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
            {
                losses.Add(Loc.F("{0} из папки {1} — не передаются, если их нет в списке модов.", title, folder));
            }
        }

        return losses;
    }

    /// <summary>Перечитывает всё, что страница показывает о сборке: факты, моды, миры, копии и сервер.
    /// Ответ устаревшей загрузки (сборку успели сменить) отбрасывается.</summary>
    private async Task LoadDetailsAsync(CancellationToken cancellationToken)
    {
        // The version is taken first; every check after an await compares against it, so the
        // newest load wins.
        var version = ++_loadVersion;
        // Everything is emptied before loading, so a failure part-way leaves only what was loaded
        // before it.
        Facts.Clear();
        ServerFacts.Clear();
        ServerDescription = null;
        ModGroups.Clear();
        ModFiles.Clear();
        Worlds.Clear();
        FolderSummary = null;
        HasOptimization = false;
        // The cloud view model is told the current build, null included, before any early return.
        Cloud.SetBuild(Item);
        // With no build, backups are cleared too and the derived flags raised; IsLoadingDetails is
        // not set on this path.
        if (Item is not { } item)
        {
            Backups.Clear();
            OnPropertyChanged(nameof(HasBackups));
            NotifyCollections();
            return;
        }

        IsLoadingDetails = true;
        try
        {
            var instance = item.Profile.Instance;
            var directory = instance.Directory;
            Facts.Add(new BuildFactViewModel(Loc.T("Версия Minecraft"), instance.MinecraftVersion));
            Facts.Add(new BuildFactViewModel(Loc.T("Загрузчик"), item.LoaderText));
            Facts.Add(new BuildFactViewModel(Loc.T("В игре"), InstanceItemViewModel.FormatMinutes(instance.TotalPlayMinutes)));
            Facts.Add(new BuildFactViewModel(Loc.T("Последний запуск"), InstanceItemViewModel.RelativeLastPlayed(instance.LastPlayedAtUtc)));
            Facts.Add(new BuildFactViewModel(Loc.T("Папка"), directory));

            if (_groups != null)
            {
                // After each await, a changed version means a newer load has started; this one
                // returns, and its finally leaves the loading flag to that load.
                var groups = await _groups.GetGroupsAsync(cancellationToken);
                if (version != _loadVersion)
                {
                    return;
                }

                // Group ids in the profile are strings; unparsable ids and ids with no stored
                // group are skipped, and groups keep the profile's order.
                foreach (var id in item.Profile.ModGroupIds)
                {
                    if (Guid.TryParse(id, out var groupId) && groups.FirstOrDefault(group => group.Id == groupId) is { } group)
                    {
                        ModGroups.Add(new BuildModGroupViewModel(group));
                    }
                }
            }

            // Mod files, worlds and folder size are read together on the thread pool; the token
            // passed to Task.Run can only cancel before the work starts.
            var (mods, worlds, size) = await Task.Run(
                () => (ReadModFiles(directory), ReadWorlds(directory), StorageUsage.DirectorySize(directory)),
                cancellationToken);
            if (version != _loadVersion)
            {
                return;
            }

            foreach (var mod in mods)
            {
                ModFiles.Add(mod);
            }

            foreach (var world in worlds)
            {
                Worlds.Add(world);
            }

            // The mod count is the number of jars in mods, whether they come from the list or were
            // added by hand.
            FolderSummary = Loc.F("Модов: {0} · на диске {1}", mods.Count, StorageUsage.Format(size));
            if (_buildMods != null)
            {
                var optimization = await _buildMods.GetOptimizationEntriesAsync(item.Profile, cancellationToken);
                if (version != _loadVersion)
                {
                    return;
                }

                // True when at least one optimization entry is in the build's mods list.
                HasOptimization = optimization.Count > 0;
            }

            // Backups and the server card come last; LoadServerAsync checks the version itself
            // after its own await.
            await LoadBackupsAsync(item.Id);
            await LoadServerAsync(directory, version, cancellationToken);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Folder read failures become the folder summary; the lists keep whatever was added
            // before the failure.
            FolderSummary = Loc.T("Папка сборки не читается: ") + error.Message;
        }
        finally
        {
            // Only the newest load clears the loading flag and raises the collection flags, so an
            // older load finishing late does not end the current load's busy state.
            if (version == _loadVersion)
            {
                IsLoadingDetails = false;
                NotifyCollections();
            }
        }
    }

    /// <summary>Файлы модов из папки mods: поставленные лаунчером и положенные вручную.</summary>
    private static IReadOnlyList<BuildFileViewModel> ReadModFiles(string directory)
    {
        var folder = Path.Combine(directory, "mods");
        if (!Directory.Exists(folder))
        {
            return [];
        }

        // A jar is labelled as coming from the mods list when its name appears in the
        // installed-mods ledger, compared case-insensitively; otherwise it is labelled as added by
        // hand.
        var tracked = InstalledModsLedger.Read(directory)
            .Select(path => Path.GetFileName(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files are sorted by name in the current culture, ignoring case; each row shows the size
        // and the origin.
        return new DirectoryInfo(folder).EnumerateFiles("*.jar")
            .OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(file => new BuildFileViewModel(file.Name, Loc.F("{0} · {1}",
                StorageUsage.Format(file.Length),
                tracked.Contains(file.Name) ? Loc.T("из списка модов") : Loc.T("добавлен вручную"))))
            .ToArray();
    }

    /// <summary>Миры из папки saves, последние сыгранные первыми.</summary>
    private static IReadOnlyList<BuildFileViewModel> ReadWorlds(string directory)
    {
        var saves = Path.Combine(directory, "saves");
        if (!Directory.Exists(saves))
        {
            return [];
        }

        // Only folders that contain level.dat count as worlds. They are ordered by folder write
        // time, newest first, and dated in a fixed day.month.year format that does not depend on
        // culture.
        return new DirectoryInfo(saves).EnumerateDirectories()
            .Where(world => File.Exists(Path.Combine(world.FullName, "level.dat")))
            .OrderByDescending(world => world.LastWriteTime)
            .Select(world => new BuildFileViewModel(world.Name, Loc.F("{0} · {1}",
                StorageUsage.Format(StorageUsage.DirectorySize(world.FullName)),
                world.LastWriteTime.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture))))
            .ToArray();
    }

    /// <summary>
    /// Fills the server card only for builds whose folder name starts with "ft-server-"; other
    /// builds leave ServerFacts empty.
    /// </summary>
    private async Task LoadServerAsync(string directory, int version, CancellationToken cancellationToken)
    {
        if (_catalog == null)
        {
            return;
        }

        // Trailing separators are trimmed so GetFileName returns the folder itself:
        // ".../ft-server-alpha/" gives "ft-server-alpha" and the slug "alpha".
        var folder = Path.GetFileName(directory.TrimEnd('/', '\\'));
        if (!folder.StartsWith("ft-server-", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var servers = await _catalog.GetServersAsync(cancellationToken);
            if (version != _loadVersion)
            {
                return;
            }

            var slug = folder["ft-server-".Length..];
            // The prefix check ignores case, but the slug must match the catalog id exactly, case
            // included.
            var server = servers.FirstOrDefault(entry => string.Equals(entry.Id, slug, StringComparison.Ordinal));
            if (server == null)
            {
                return;
            }

            ServerFacts.Add(new BuildFactViewModel(Loc.T("Сервер"), server.Name));
            ServerFacts.Add(new BuildFactViewModel(Loc.T("Адрес"), server.Address));
            ServerFacts.Add(new BuildFactViewModel(Loc.T("Версия"), server.Version));
            // Slots of zero or less show only the online count. With 12 online, 0 slots shows
            // "12", and 50 slots shows 12 of 50.
            ServerFacts.Add(new BuildFactViewModel(Loc.T("Игроков"),
                server.Slots <= 0
                    ? server.Online.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : Loc.F("{0} из {1}", server.Online, server.Slots)));
            ServerFacts.Add(new BuildFactViewModel(Loc.T("Состояние"), server.IsOnline ? Loc.T("в сети") : Loc.T("не в сети")));
            ServerDescription = server.Description;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Каталог недоступен, а страница и так показывает состав; карточка просто пропускается.
        }
    }

    /// <summary>
    /// Raised after loads, because these flags are computed from the collections and nothing
    /// notifies them otherwise.
    /// </summary>
    private void NotifyCollections()
    {
        OnPropertyChanged(nameof(HasServerFacts));
        OnPropertyChanged(nameof(HasModGroups));
        OnPropertyChanged(nameof(HasModFiles));
        OnPropertyChanged(nameof(HasNoMods));
        OnPropertyChanged(nameof(HasWorlds));
    }

    /// <summary>
    /// Clears results from the previous build and raises every Item-derived property; Title falls
    /// back to the generic build title when Item is null.
    /// </summary>
    partial void OnItemChanged(InstanceItemViewModel? value)
    {
        OnPropertyChanged(nameof(CanOptimize));
        OnPropertyChanged(nameof(CanExport));
        ExportStatus = null;
        // Итоги проверки, отчёта о сбое, поиска виновника, оптимизации и копий относятся к прежней сборке.
        Checks.Clear();
        CheckSummary = null;
        CrashReportStatus = null;
        CulpritStatus = null;
        OptimizationStatus = null;
        BackupStatus = null;
        OnPropertyChanged(nameof(IsMissing));
        OnPropertyChanged(nameof(HasItem));
        OnPropertyChanged(nameof(ModsEditRefusal));
        OnPropertyChanged(nameof(CanEditMods));
        OnPropertyChanged(nameof(CanFindCulprit));
        OnPropertyChanged(nameof(CanSendCrashReport));
        OnPropertyChanged(nameof(BreadcrumbTitle));
        NotifyPinChanged();
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(IsReadyBadge));
        OnPropertyChanged(nameof(IsDownloadBadge));
        OnPropertyChanged(nameof(InstallBadgeText));
        Title = value?.Name ?? Loc.T("Сборка");
    }

    /// <summary>
    /// Recomputes the tab flags. Each switch to the worlds tab also starts a cloud refresh without
    /// waiting for it.
    /// </summary>
    partial void OnSectionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsOverview));
        OnPropertyChanged(nameof(IsMods));
        OnPropertyChanged(nameof(IsWorlds));
        OnPropertyChanged(nameof(IsBackups));
        OnPropertyChanged(nameof(IsSettings));
        if (IsWorlds && Cloud.IsAvailable && Item != null)
        {
            // Не ждём ответа: облако недоступно — раздел показывает понятный текст, страница не падает.
            _ = Cloud.RefreshAsync(CancellationToken.None);
        }
    }
}
