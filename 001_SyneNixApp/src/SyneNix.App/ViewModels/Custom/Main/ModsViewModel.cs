/*
 * Runs the mod library page. It keeps two popular catalog tabs in Tabs and a separate
 * imported-modpacks tab, reloads the selected tab when the search query or header filters change,
 * and imports modpack files. When the edit session names an existing game instance, the page
 * enters edit mode. In that mode the effective filter is pinned to the instance's game version and
 * loader, mod cards get add-to-build or in-build actions, and the instance's entries are listed
 * with remove and detach actions. A global criteria revision, plus the revision each tab last
 * loaded under, decides which tabs must reload when selected.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.App.ViewModels.Components.States;
using SyneNix.Presentation.Mvvm;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Settings;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Связывает вкладки, шапку и действия вкладки «Мои сборки модов».
/// </summary>
public partial class ModsViewModel : PageViewModelBase, IPageSearchContext, IDisposable
{
    /// <summary>
    /// These are the suggested queries for the search box. Every entry except one goes through
    /// Loc.T. Because the field is static readonly, translation happens once, when the type is
    /// initialized, and not on each read.
    /// </summary>
    private static readonly IReadOnlyList<string> DefaultPopularSearchQueries =
    [
        Loc.T("Оптимизация"),
        Loc.T("Карта мира"),
        "JEI",
        Loc.T("Технологии"),
        Loc.T("Магия"),
        Loc.T("Приключения"),
        Loc.T("Декор"),
        Loc.T("Хранилища")
    ];

    /// <summary>
    /// Subscribes to the default header's filter event. If Header is replaced later,
    /// OnHeaderChanged moves the subscription to the new header.
    /// </summary>
    protected ModsViewModel()
    {
        Header.FilterChanged += OnFilterChanged;
    }

    /// <summary>Создает представление библиотеки модов из готовых зависимостей.</summary>
    public ModsViewModel(
        IModBrowserService browserService,
        IModGroupStore groupStore,
        IImageLoaderService imageLoader,
        IInstanceManagerService? instances = null,
        BuildModsService? buildMods = null,
        ModsEditSession? session = null,
        IDialogService? dialogs = null,
        ISidebarNavigationService? pages = null,
        BuildPageRequest? buildPage = null,
        ModPageRequest? modPage = null,
        PackPageRequest? packPage = null,
        ISettingsService? settings = null,
        SidebarPinService? pins = null)
        : this()
    {
        // Плитка популярного проекта уходит на его страницу только при наличии обоих
        // зависимостей (страница проекта и навигация) — без них плитка остаётся информационной.
        Func<ModCatalogItemViewModel, CancellationToken, Task>? openDetails = modPage is not null && pages is not null
            ? (card, _) =>
            {
                // The card is stored in the shared page request before navigation to the "mod"
                // route starts.
                modPage.Set(card);
                return pages.NavigateAsync("mod");
            }
            : null;
        // This must be assigned before CreateTab runs below, because each popular tab's source
        // captures the current value of _openDetails when it is built.
        _openDetails = openDetails;
        if (pins is not null)
        {
            // Открыватель закрепа замыкает тот же переход на страницу проекта, что и плитки
            // вкладки (для закрепа из боковой панели минуя вкладку).
            Func<ModCatalogItemViewModel, CancellationToken, Task>? openPinned = openDetails;
            // The opener is registered only when cards can be opened and built. This null check on
            // the image loader runs before the ArgumentNullException check further down.
            if (openPinned is not null && imageLoader is not null)
            {
                pins.RegisterOpener(SidebarPinKind.Mod, async (pin, token) =>
                {
                    // A pin target id has the form "source:id". For "X:abc" the separator is at
                    // index 1, so the source part is "X" and the id is "abc".
                    int separator = pin.TargetId.IndexOf(':');
                    // If the separator is missing (-1) or at index 0, there is no source part.
                    // That case, and an unrecognised source name, makes the opener return false.
                    if (separator <= 0 || !Enum.TryParse(pin.TargetId[..separator], out ModSourceKind source))
                    {
                        return false;
                    }

                    string id = pin.TargetId[(separator + 1)..];
                    IReadOnlyList<ModSearchResult> results = [];
                    try
                    {
                        // The pin holds only a title and an id. The project is therefore found
                        // again by searching its title in that one source and then matching the id
                        // exactly.
                        results = await browserService.SearchAsync(
                            new ModSearchRequest(pin.Title, LauncherContentType.Mod, MinecraftVersion: null, Loader: null, Sources: new HashSet<ModSourceKind> { source }), token);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or AggregateException or JsonException)
                    {
                        // Network, cancellation, aggregate and JSON failures turn into an unopened
                        // pin. Any other exception type still propagates out of the opener.
                        return false;
                    }

                    // Both the source and the id must match; the id comparison is ordinal and
                    // case-sensitive.
                    ModSearchResult? result = results.FirstOrDefault(candidate =>
                        candidate.Source == source && string.Equals(candidate.Id, id, StringComparison.Ordinal));
                    if (result is null)
                    {
                        return false;
                    }

                    // The card is built like a catalog tile: its action comes from the current
                    // mode, and its details use the same opener, so clicks on the card navigate
                    // the same way.
                    var (actionText, action) = ActionFor(result);
                    var card = new ModCatalogItemViewModel(result, imageLoader, action, actionText);
                    card.ConfigureDetails(cardToken => openPinned(card, cardToken));
                    await openPinned(card, token);
                    return true;
                });
            }
        }

        // Инстанс-сервис и «мои сборки модов» — компановочные зависимости (отсутствуют в Preview
        // и у потребителей без них): без них страница ведёт себя как раньше, без режима сборки.
        _instances = instances;
        _buildMods = buildMods;
        _session = session;
        _dialogs = dialogs;
        _pages = pages;
        _buildPage = buildPage;
        // Required dependencies are checked only after the optional ones are stored. The browser
        // and group-store fields are nullable because Dispose clears them.
        _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
        _groupStore = groupStore ?? throw new ArgumentNullException(nameof(groupStore));
        ArgumentNullException.ThrowIfNull(imageLoader);

        // Only these two tabs go into Tabs. Revision tracking and criteria reloads in this class
        // act on SelectedTab, which the constructor picks from Tabs.
        Tabs.Add(CreateTab("popular-mods", Loc.T("Популярные моды"), ModCatalogSection.PopularMods));
        Tabs.Add(CreateTab("popular-modpacks", Loc.T("Популярные сборки"), ModCatalogSection.PopularModpacks));

        // Свои сборки («Мои сборки модов») не фильтруются входами шапки — это собственная
        // библиотека пользователя, фильтры каталога к ней не относятся.
        var noFilter = new ModFilterState(null, null, null, new ModFilterHeaderViewModel().CurrentFilter.SortMode);
        // The imported tab reads a constant filter with the default sort mode and an empty query.
        // Header changes and searches therefore never alter what it loads.
        MyModpacksTab = new ModCatalogTabViewModel(
            "my-modpacks",
            Loc.T("Импортированные"),
            new ModCatalogPagedSource(
                ModCatalogSection.MyModpacks,
                browserService,
                groupStore,
                imageLoader,
                () => noFilter,
                () => string.Empty)
            {
                OpenGroup = packPage is not null && pages is not null
                    ? (group, token) =>
                    {
                        packPage.Set(group);
                        return pages.NavigateAsync("pack", token);
                    }
                    : null
            });
        // Its texts are set here directly, because ConfigureTabs iterates only Tabs, and this tab
        // is not in that collection.
        MyModpacksTab.LoadingState.Message = Loc.T("Загружаем импортированные сборки…");
        MyModpacksTab.EmptyState.Configure(
            Loc.T("Импортированных сборок пока нет"),
            Loc.T("Импортируйте готовую сборку .mrpack, .zip или .ftpack.json — её состав появится здесь, а играть можно, создав из неё игровую сборку."),
            Loc.T("Импортировать сборку"), RequestImportCommand);
        // ConfigureTabs must run after the tabs exist. Setting SelectedTab then fires
        // OnSelectedTabChanged, which stamps the first tab with revision 0 and starts its first
        // load.
        ConfigureTabs();
        SelectedTab = Tabs[0];

        ModCatalogTabViewModel CreateTab(string id, string title, ModCatalogSection section)
        {
            // The filter and query are read through delegates at load time, so edit mode and
            // search text apply on the next reload without rebuilding the source. Only the mods
            // section gets ActionFor; modpack cards get no mode-dependent action.
            var source = new ModCatalogPagedSource(
                section,
                browserService,
                groupStore,
                imageLoader,
                EffectiveFilter,
                () => SearchQuery,
                section == ModCatalogSection.PopularMods ? ActionFor : null,
                _openDetails);
            var tab = new ModCatalogTabViewModel(id, title, source);
            // The source reports notice changes through this callback, which copies the text and
            // the dismiss flag into the tab's own bindable properties.
            source.NoticeChanged = (notice, dismissible) =>
            {
                tab.SourceNotice = notice;
                tab.CanDismissSourceNotice = dismissible;
            };
            // Each tab's dismiss command clears the notice on every tab in Tabs, not only on its
            // own tab.
            tab.DismissSourceNoticeCommand = new AsyncRelayCommand(() => DismissCurseForgeNoticeAsync(settings));
            return tab;
        }
    }

    /// <summary>Отключает уведомление CurseForge в настройках и снимает его со всех вкладок.</summary>
    private async Task DismissCurseForgeNoticeAsync(ISettingsService? settings)
    {
        // Without a settings service nothing is saved; only the notices on the tabs in memory are
        // cleared.
        if (settings is not null)
        {
            LauncherSettings current = await settings.LoadAsync(CancellationToken.None);
            // Saves a copy of the loaded settings with only the notice flag turned off.
            // CancellationToken.None means the load and save cannot be cancelled from here.
            await settings.SaveAsync(current with { ShowCurseForgeNotice = false }, CancellationToken.None);
        }

        foreach (ModCatalogTabViewModel tab in Tabs)
        {
            tab.SourceNotice = null;
            tab.CanDismissSourceNotice = false;
        }
    }

    public event EventHandler? ImportRequested;
    public event EventHandler? SearchRequested;
    public event EventHandler? SearchQueryChanged;
    public string SearchPlaceholder => Loc.T("Поиск модификаций");
    public IReadOnlyList<string> PopularSearchQueries => DefaultPopularSearchQueries;
    public ObservableCollection<ModCatalogTabViewModel> Tabs { get; } = [];
    public ModCatalogTabViewModel MyModpacksTab { get; }
    /// <summary>
    /// Six indices, 0 through 5, used as items for placeholder cards while a tab loads.
    /// </summary>
    public IReadOnlyList<int> LoadingPlaceholders { get; } = Enumerable.Range(0, 6).ToArray();

    [ObservableProperty]
    public partial ModCatalogTabViewModel? SelectedTab { get; set; }

    [ObservableProperty]
    public partial ModFilterHeaderViewModel Header { get; protected set; } = new();

    [ObservableProperty]
    public partial string SearchQuery { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ImportStatusMessage { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsImportError { get; private set; }

    /// <summary>
    /// Whitespace-only messages count as no status. OnImportStatusMessageChanged raises this
    /// property's change notification.
    /// </summary>
    public bool HasImportStatus => !string.IsNullOrWhiteSpace(ImportStatusMessage);

    /// <summary>
    /// Сборка, в моды которой пользователь вошёл из «Сборки», — значение без <c>null</c>
    /// включает режим редактирования: каталог показывает моды, совместимые с её версией игры
    /// и загрузчиком, а карточка получает действие «Добавить в сборку».
    /// </summary>
    [ObservableProperty]
    public partial GameInstanceProfile? EditTarget { get; private set; }

    [ObservableProperty]
    public partial string? ActionStatus { get; private set; }

    [ObservableProperty]
    public partial bool IsActionStatusError { get; private set; }

    /// <summary>
    /// These derived flags have no setters. OnEditTargetChanged raises their notifications whenever
    /// EditTarget changes.
    /// </summary>
    public bool IsEditing => EditTarget is not null;
    public bool IsBrowsing => EditTarget is null;
    public bool HasActionStatus => !string.IsNullOrWhiteSpace(ActionStatus);
    public ObservableCollection<BuildModRowViewModel> BuildEntries { get; } = [];
    public bool HasBuildEntries => BuildEntries.Count > 0;

    /// <summary>«Редактирование сборки «X»» — напоминает, что правки идут в ней, а не в профиле игры.</summary>
    public string EditTitle => EditTarget is null ? string.Empty : Loc.F("Редактирование сборки «{0}»", EditTarget.Instance.Name);
    /// <summary>
    /// Example: a loader display "X", version "1.0" and 3 entries give "X 1.0 · mods in build: 3. "
    /// followed by the fixed hint (shown here before localization). RefreshEntriesAsync re-raises
    /// this property because the count comes from BuildEntries.
    /// </summary>
    public string EditSubtitle => EditTarget is null
        ? string.Empty
        : Loc.F("{0} {1} · модов в сборке: {2}. ", InstanceItemViewModel.LoaderDisplay(EditTarget.Instance.Loader), EditTarget.Instance.MinecraftVersion, BuildEntries.Count)
            + Loc.T("Каталог показывает моды для этой версии и загрузчика; файлы скачаются при запуске сборки.");

    /// <summary>
    /// Holds the last entries read for EditTarget. ActionFor checks results against it and
    /// DetachPackAsync counts group members in it, so it is refreshed after each change to the
    /// target.
    /// </summary>
    private IReadOnlyList<BuildModEntry> _entries = Array.Empty<BuildModEntry>();

    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Edit mode is synced first, so EditTarget, entries and card actions are current before
        // the base activation runs.
        await SyncEditTargetAsync(cancellationToken);
        await base.ActivateAsync(cancellationToken);
    }

    /// <summary>
    /// Подхватывает режим редактирования из сеанса: номер живой сборки — вход, его пропажа
    /// (сборку удалили) — выход с пересоздавшей каталог вкладкой, иначе карточки останутся
    /// с устаревшими действиями установки.
    /// </summary>
    private async Task SyncEditTargetAsync(CancellationToken cancellationToken)
    {
        // The session's instance id selects the mode. Without an instance service, target stays
        // null and the page stays in browse mode.
        Guid? wanted = _session?.InstanceId;
        Guid? before = EditTarget?.Instance.Id;
        GameInstanceProfile? target = null;
        if (wanted is Guid id && _instances is not null)
        {
            IReadOnlyList<GameInstanceProfile> profiles = await _instances.GetProfilesAsync(cancellationToken);
            target = profiles.FirstOrDefault(profile => profile.Instance.Id == id);
            // An id with no matching profile, for example a deleted instance, ends the session.
            // The next sync then does not look the id up again.
            if (target is null)
            {
                _session?.End();
            }
        }

        // EditTarget is reassigned even when the id is unchanged, so the freshly loaded profile
        // replaces the one held before.
        EditTarget = target;
        await RefreshEntriesAsync(cancellationToken);
        // Same id as before (both null, or the same instance): entries were refreshed and cards
        // updated in place above, so the catalog is not reloaded.
        if (before == target?.Instance.Id)
        {
            return;
        }

        // Вход и выход полностью перестраивают содержимое каталога — прежний результат
        // легче загрузить заново, чем вычислять доменный критерий его пересчета.
        ActionStatus = null;
        // Entering or leaving edit mode forces the popular-mods tab, falling back to the current
        // tab, and reloads it under a new revision. Other tabs reload when they are next selected.
        SelectedTab = Tabs.FirstOrDefault(tab => tab.Id == "popular-mods") ?? SelectedTab;
        await ReloadSelectedForCriteriaChangeAsync(cancellationToken);
    }

    /// <summary>
    /// Фильтры шапки плюс жесткий критерий режима сборки. Возвращенная инстанция меняет
    /// сами фильтры, поэтому загрузка получает новый набор критериев, а не дописывает еще
    /// одно условие к набору входа в режим.
    /// </summary>
    private ModFilterState EffectiveFilter()
    {
        // In browse mode the header's filter is used unchanged.
        if (EditTarget is null)
        {
            return Header.CurrentFilter;
        }

        // In edit mode the version and loader are replaced by the target's values; the loader
        // becomes its display text. For example, a header with no version and a target on 1.0
        // yields version 1.0. The sort mode and other header fields carry over.
        return Header.CurrentFilter with
        {
            MinecraftVersion = EditTarget.Instance.MinecraftVersion,
            Loader = InstanceItemViewModel.LoaderDisplay(EditTarget.Instance.Loader)
        };
    }

    /// <summary>Запись результата в формате мода пользователя — теми же полями, что в ZIP-пакетах.</summary>
    private static ModGroupEntry ToEntry(ModSearchResult result)
        => new(result.Id, result.Source, LauncherContentType.Mod, result.Name, string.Empty, true, false);

    /// <summary>Slug из страницы проекта — чтобы видеть уже включенные записи ZIP-импорта.</summary>
    private static string? Slug(ModSearchResult result)
    {
        // A null, relative or malformed URL gives no slug.
        Uri? link = Uri.TryCreate(result.ProjectUrl, UriKind.Absolute, out Uri? parsed) ? parsed : null;
        return link is { Segments.Length: > 1 } ? link.Segments[^1].Trim('/') : null;
    }

    private (string Text, Func<CancellationToken, Task>? Action) ActionFor(ModSearchResult result)
    {
        // Modpacks, other content types, and a missing build service all get the plain install
        // label with no action attached.
        if (result.ContentType != LauncherContentType.Mod || _buildMods is null)
        {
            return (Loc.T("Установить"), null);
        }

        if (EditTarget is not null)
        {
            // Membership is checked against the cached _entries by entry and slug. A stale cache
            // would show the wrong label, which is why every change to the target refreshes it.
            return BuildModsService.Contains(_entries, ToEntry(result), Slug(result))
                ? (Loc.T("В сборке ✓"), null)
                : (Loc.T("Добавить в сборку"), token => AddToEditTargetAsync(result, token));
        }

        // Из режима обзора «Установить» ведёт в диалог выбора сборки (как «В сборку» по
        // месту в «Сборках») — обратно в «Сборки» не уводит.
        return (Loc.T("Установить…"), token => InstallToBuildAsync(result, token));
    }

    /// <summary>
    /// Перечитывает записи «моих сборок модов» целевой сборки. Метод идемпотентен: кнопки
    /// «Добавить в сборку» по крайней мере результаты вкладок и ручного поиска пересчитывает
    /// под новый набор — поиск не повторяется, так что клик в навигации не собьет список с
    /// позиции и ничего не перезагрузит.
    /// </summary>
    private async Task RefreshEntriesAsync(CancellationToken cancellationToken)
    {
        // The target is captured once, so the entries read and the rows built below belong to the
        // same profile even if EditTarget changes during the await.
        GameInstanceProfile? target = EditTarget;
        _entries = target is not null && _buildMods is not null
            ? await _buildMods.GetEntriesAsync(target, cancellationToken)
            : Array.Empty<BuildModEntry>();

        // Rows are rebuilt from scratch. Each row is bound to the remove and detach handlers of
        // this view model.
        BuildEntries.Clear();
        foreach (BuildModEntry entry in _entries)
        {
            BuildEntries.Add(new BuildModRowViewModel(entry, RemoveEntryAsync, DetachPackAsync));
        }

        // BuildEntries changed without a property notification of its own, so the derived count
        // and the subtitle are raised by hand.
        OnPropertyChanged(nameof(HasBuildEntries));
        OnPropertyChanged(nameof(EditSubtitle));
        // Карточки зафиксировали свои действия при построении — структура каталога тоже
        // пересобирается, чтобы знак «в сборке» и кнопки отражали записи сборки.
        foreach (ModCatalogItemViewModel item in SelectedTab?.Items.OfType<ModCatalogItemViewModel>() ?? Array.Empty<ModCatalogItemViewModel>())
        {
            // Only mod results get a new action; modpack cards and items that are not cards keep
            // what they had.
            if (item.Result is { ContentType: LauncherContentType.Mod } result)
            {
                (string actionText, Func<CancellationToken, Task>? action) = ActionFor(result);
                // For example, after an add, the added mod's card flips from "Add to build" to the
                // in-build label, which has no action.
                item.ChangeAction(actionText, action);
            }
        }
    }

    /// <summary>
    /// The error flag is set before the message, so anything reacting to ActionStatus sees the
    /// matching flag.
    /// </summary>
    private void Report(string message, bool isError = false)
    {
        IsActionStatusError = isError;
        ActionStatus = message;
    }

    private async Task AddToEditTargetAsync(ModSearchResult result, CancellationToken cancellationToken)
    {
        // Both guards are rechecked because a card's action can outlive the mode it was built for.
        GameInstanceProfile? target = EditTarget;
        if (target is null || _buildMods is null)
        {
            return;
        }

        try
        {
            ModGroupEntry entry = ToEntry(result);
            // CheckAsync returns a refusal text, or null to allow the add. A refusal is reported
            // as an error and nothing is written.
            string? refusal = await _buildMods.CheckAsync(target, entry, cancellationToken);
            if (refusal is not null)
            {
                Report(Loc.F("«{0}» не добавлен: {1}", result.Name, refusal), isError: true);
                return;
            }

            // AddAsync returns the updated profile, which replaces EditTarget so later operations
            // start from it. The entries are then re-read, so the card labels update.
            EditTarget = await _buildMods.AddAsync(target, entry, cancellationToken);
            await RefreshEntriesAsync(cancellationToken);
            Report(Loc.F("«{0}» добавлен в сборку. Файлы скачаются при следующем запуске, обязательные зависимости подтянутся сами.", result.Name));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            Report(Loc.F("«{0}» не добавлен: {1}", result.Name, UserFacingError.Describe(ex)), isError: true);
        }
    }

    /// <summary>
    /// «Установить…» из режима обзора: диалог выбора сборки, затем та же проверка и запись,
    /// что и в режиме сборки; каталог остаётся на месте.
    /// </summary>
    private async Task InstallToBuildAsync(ModSearchResult result, CancellationToken cancellationToken)
    {
        // The browse-mode install needs the build, instance and dialog services. Without any one
        // of them the action does nothing.
        if (_buildMods is null || _instances is null || _dialogs is null)
        {
            return;
        }

        IReadOnlyList<GameInstanceProfile> profiles = await _instances.GetProfilesAsync(cancellationToken);
        // With no instances there is nothing to choose from, so an error status is shown instead
        // of an empty dialog.
        if (profiles.Count == 0)
        {
            Report(Loc.F("«{0}» не добавлен: {1}", result.Name, Loc.T("сборок пока нет — создайте сборку в «Сборках».")), isError: true);
            return;
        }

        // Each option is keyed by the instance id in "D" format and carries RefusalFor's text for
        // that instance as its fourth argument.
        DialogResult choice = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.F("Установить «{0}»", result.Name),
            Message = Loc.T("Выберите сборку: мод добавится в неё, файлы скачаются при её следующем запуске."),
            Options = profiles.Select(profile => new DialogOption(
                profile.Instance.Id.ToString("D"),
                profile.Instance.Name,
                $"{InstanceItemViewModel.LoaderDisplay(profile.Instance.Loader)} {profile.Instance.MinecraftVersion}",
                BuildModsService.RefusalFor(profile.Instance))).ToArray(),
            ConfirmText = Loc.T("Добавить в сборку")
        }, cancellationToken);
        // The chosen option id is mapped back to a profile. A cancelled dialog, or an id that
        // matches no profile, ends without a status message.
        GameInstanceProfile? target = profiles.FirstOrDefault(profile => profile.Instance.Id.ToString("D") == choice.OptionId);
        if (!choice.Confirmed || target is null)
        {
            return;
        }

        try
        {
            ModGroupEntry entry = ToEntry(result);
            // The same check is run again for the chosen instance, because the dialog only
            // displays the refusal text.
            string? refusal = await _buildMods.CheckAsync(target, entry, cancellationToken);
            if (refusal is not null)
            {
                Report(Loc.F("«{0}» не добавлен: {1}", result.Name, refusal), isError: true);
                return;
            }

            // The returned profile is discarded. No edit mode is involved here, so EditTarget and
            // the cached entries stay as they are.
            await _buildMods.AddAsync(target, entry, cancellationToken);
            Report(Loc.F("«{0}» добавлен в сборку «{1}». Файлы скачаются при её следующем запуске, обязательные зависимости подтянутся сами.", result.Name, target.Instance.Name));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            Report(Loc.F("«{0}» не добавлен: {1}", result.Name, UserFacingError.Describe(ex)), isError: true);
        }
    }

    private async Task RemoveEntryAsync(BuildModRowViewModel row)
    {
        GameInstanceProfile? target = EditTarget;
        if (target is null || _buildMods is null)
        {
            return;
        }

        // Without a dialog service there is no confirmation and the entry is removed at once.
        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
            Loc.F("Убрать «{0}» из сборки?", row.Name),
            Loc.T("Файл мода уйдёт из папки mods при следующем запуске сборки (перенесётся в её папку .ft-replaced, его можно вернуть)."),
            Loc.T("Убрать из сборки")))
        {
            return;
        }

        // Once confirmed, the removal and the refresh use CancellationToken.None, so they cannot
        // be cancelled from here.
        EditTarget = await _buildMods.RemoveAsync(target, row.Entry.Entry, CancellationToken.None);
        await RefreshEntriesAsync(CancellationToken.None);
        Report(Loc.F("«{0}» убран из сборки.", row.Name));
    }

    /// <summary>
    /// Отключает целую «Мою сборку модов» (ZIP-пакет) от игровой сборки — все ее моды сразу
    /// унесет в .ft-replaced при следующем запуске. Пакет остается в «Сборках» → «Импортированные»,
    /// чтобы пользователь собрал другой состав.
    /// </summary>
    private async Task DetachPackAsync(BuildModRowViewModel row)
    {
        GameInstanceProfile? target = EditTarget;
        if (target is null || _buildMods is null)
        {
            return;
        }

        // Counts the cached entries that share the row's group id, for the dialog text. Three such
        // entries give 3.
        int count = _entries.Count(entry => entry.GroupId == row.Entry.GroupId);
        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
            Loc.F("Отключить «{0}» от сборки?", row.Entry.GroupName),
            Loc.F("Все моды этой сборки-источника ({0}) уйдут из папки mods при следующем запуске. Сама импортированная сборка останется в «Сборки» → «Импортированные».", count),
            Loc.T("Отключить"),
            isDanger: true))
        {
            return;
        }

        // The returned profile replaces EditTarget, and the entries are re-read, so every row from
        // the detached group updates together.
        EditTarget = await _buildMods.DetachGroupAsync(target, row.Entry.GroupId, CancellationToken.None);
        await RefreshEntriesAsync(CancellationToken.None);
        Report(Loc.F("«{0}» отключена от сборки.", row.Entry.GroupName));
    }

    [RelayCommand]
    private async Task FinishEditAsync(CancellationToken cancellationToken)
    {
        // The id is captured before the session ends, because SyncEditTargetAsync then clears
        // EditTarget.
        Guid? id = EditTarget?.Instance.Id;
        _session?.End();
        // Syncing after End takes the page out of edit mode and reloads the catalog with the plain
        // header filter.
        await SyncEditTargetAsync(cancellationToken);
        // Не через вкладку «Сборки» слева: выход возвращается в ту сборку, карточку которой
        // пользователь открыл, — «Найти мод» из «Сборки» приводит ровно к ней.
        if (id is Guid profileId && _buildPage is not null && _pages is not null)
        {
            // Opens the build page for the instance that was being edited, on its "mods" section;
            // this is skipped if the page request or navigation service is missing.
            _buildPage.Set(profileId, "mods");
            await _pages.NavigateAsync("build", cancellationToken);
        }
    }

    /// <summary>
    /// Sets the loading text and empty-state actions by tab id. Any id other than
    /// "popular-modpacks" and "my-modpacks" gets the popular-mods wording.
    /// </summary>
    protected void ConfigureTabs()
    {
        foreach (ModCatalogTabViewModel tab in Tabs)
        {
            tab.LoadingState.Message = tab.Id switch
            {
                "popular-modpacks" => Loc.T("Загружаем популярные сборки…"),
                "my-modpacks" => Loc.T("Загружаем ваши сборки…"),
                _ => Loc.T("Загружаем популярные моды…")
            };
            switch (tab.Id)
            {
                case "my-modpacks":
                    tab.EmptyState.Configure(
                        Loc.T("У вас пока нет своих сборок"),
                        Loc.T("Соберите свой набор модов для игры в одиночку или с друзьями — ") +
                        Loc.T("начать можно с пары любимых проектов."),
                        Loc.T("Найти моды для первой сборки"),
                        FindModsForNewPackCommand,
                        Loc.T("Импортировать готовую сборку"), RequestImportCommand);
                    break;
                case "popular-modpacks":
                    tab.EmptyState.Configure(Loc.T("Сборки по запросу не найдены"), Loc.T("Попробуйте более короткое название или уберите часть фильтров."), Loc.T("Сбросить поиск и фильтры"), ResetSearchAndFiltersCommand, Loc.T("Изменить запрос"), OpenSearchCommand);
                    break;
                default:
                    tab.EmptyState.Configure(Loc.T("Моды по запросу не найдены"), Loc.T("Попробуйте другое название или уберите часть фильтров."), Loc.T("Сбросить поиск и фильтры"), ResetSearchAndFiltersCommand, Loc.T("Изменить запрос"), OpenSearchCommand);
                    break;
            }
        }
    }

    [RelayCommand]
    private void OpenSearch()
    {
        // Only raises the event; the handler decides how the search opens.
        SearchRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        // The query is trimmed before it is stored. Assigning it raises SearchQueryChanged only
        // when the value differs, and the selected tab then reloads under a new revision even if
        // the query is the same.
        SearchQuery = query.Trim();
        await ReloadSelectedForCriteriaChangeAsync(cancellationToken);
    }

    [RelayCommand]
    private void ResetSearchAndFilters()
    {
        // Clearing the query triggers no reload here. A reload comes only through OnFilterChanged,
        // if the header raises FilterChanged when reset.
        SearchQuery = string.Empty;
        Header.Reset();
    }

    [RelayCommand]
    private void FindModsForNewPack()
    {
        // Switches to the popular-mods tab, or to the first tab if that id is missing. The result
        // is null when Tabs is empty.
        SelectedTab = Tabs.FirstOrDefault(tab => tab.Id == "popular-mods") ?? Tabs.FirstOrDefault();
        SearchRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void RequestImport()
    {
        ImportRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Критерии каталога уже известны в этот момент и входят в ключ накопленной страницы —
    /// обычные фильтры обновляют только активную вкладку и сохраняют загруженные позиции
    /// остальных вкладок до реального входа в них с тем же ключом. Прокрутка небольшой
    /// страницы не является смыслом смены критериев и не может запускать загрузку следующей
    /// порции.
    /// </summary>
    private void OnFilterChanged(object? sender, ModFilterChangedEventArgs eventArgs)
    {
        // The global revision is bumped even when no tab is selected. Every tab whose stored
        // revision is now lower reloads when it is next selected.
        _criteriaRevision++;
        if (SelectedTab is null)
        {
            return;
        }

        // Only the active tab is stamped current and reloaded. The reload is started without
        // awaiting because this event handler is synchronous.
        _tabCriteriaRevisions[SelectedTab.Id] = _criteriaRevision;
        _ = SelectedTab.ReloadAsync();
    }

    private async Task ReloadSelectedForCriteriaChangeAsync(CancellationToken cancellationToken)
    {
        // Same bookkeeping as OnFilterChanged, but the reload is awaited with the caller's token.
        _criteriaRevision++;
        if (SelectedTab is null)
        {
            return;
        }

        _tabCriteriaRevisions[SelectedTab.Id] = _criteriaRevision;
        await SelectedTab.ReloadAsync(cancellationToken);
    }

    public async Task ImportModpackAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // The services are null after Dispose and after the protected constructor. Then only a
        // status message is set, and IsImportError keeps its previous value.
        if (_browserService is null || _groupStore is null)
        {
            ImportStatusMessage = Loc.T("Импорт недоступен в режиме Preview.");
            return;
        }

        ModpackImportResult importResult;
        try
        {
            // A cancellation caused by the caller's token becomes a neutral status. Other
            // exceptions, including cancellations not tied to that token, propagate.
            importResult = await _browserService.ImportModpackAsync(filePath, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            IsImportError = false;
            ImportStatusMessage = Loc.T("Импорт отменён, ничего не добавлено.");
            return;
        }

        // A result without a group counts as failure even if Success is true. The message includes
        // the detected format and the service's own message.
        if (!importResult.Success || importResult.ImportedGroup is null)
        {
            IsImportError = true;
            ImportStatusMessage = Loc.F("Сборка не импортирована ({0}). {1}", importResult.Format, importResult.Message);
            return;
        }

        IsImportError = false;
        ImportStatusMessage = Loc.F("Сборка «{0}» ({1}) добавлена в «Сборки» → «Импортированные». {2}", importResult.ImportedGroup.Name, importResult.Format, importResult.Message);
        // The success message is set before the group is saved. The imported tab reloads only
        // after the save completes.
        await _groupStore.SaveGroupAsync(importResult.ImportedGroup, cancellationToken);
        if (MyModpacksTab is not null)
        {
            await MyModpacksTab.ReloadAsync(cancellationToken);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribes from the current header, which OnHeaderChanged keeps as the only one
        // subscribed.
        Header.FilterChanged -= OnFilterChanged;
        foreach (ModCatalogTabViewModel tab in Tabs)
        {
            tab.Dispose();
        }

        MyModpacksTab?.Dispose();
        Tabs.Clear();
        _tabCriteriaRevisions.Clear();
        // Clearing these makes ImportModpackAsync take its unavailable branch after disposal.
        _browserService = null;
        _groupStore = null;
        GC.SuppressFinalize(this);
    }

    private readonly Func<ModCatalogItemViewModel, CancellationToken, Task>? _openDetails;

    /// <summary>
    /// Three cases. A tab not seen before is stamped and loaded if needed. A tab stamped with an
    /// older revision that has already loaded is reloaded. Otherwise only a first load is ensured.
    /// Example: revision 3, tab stamped 1 and initialized, so the stamp becomes 3 and ReloadAsync
    /// runs.
    /// </summary>
    partial void OnSelectedTabChanged(ModCatalogTabViewModel? value)
    {
        if (value is null)
        {
            return;
        }

        if (!_tabCriteriaRevisions.TryGetValue(value.Id, out int revision))
        {
            _tabCriteriaRevisions[value.Id] = _criteriaRevision;
            _ = value.EnsureLoadedAsync();
            return;
        }

        bool criteriaChanged = revision != _criteriaRevision;
        _tabCriteriaRevisions[value.Id] = _criteriaRevision;
        // A tab that never initialized gets a plain first load, which already uses the current
        // criteria.
        if (criteriaChanged && value.IsInitialized)
        {
            _ = value.ReloadAsync();
            return;
        }

        _ = value.EnsureLoadedAsync();
    }

    /// <summary>
    /// Moves the filter subscription to the new header, so exactly one header drives reloads.
    /// </summary>
    partial void OnHeaderChanged(ModFilterHeaderViewModel oldValue, ModFilterHeaderViewModel newValue)
    {
        oldValue.FilterChanged -= OnFilterChanged;
        newValue.FilterChanged += OnFilterChanged;
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Raised only when the generated setter sees a different value.
        SearchQueryChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnImportStatusMessageChanged(string value)
    {
        // Keeps the derived flag in step with the message.
        OnPropertyChanged(nameof(HasImportStatus));
    }

    partial void OnEditTargetChanged(GameInstanceProfile? value)
    {
        // Everything derived from EditTarget is re-announced, including the subtitle, which also
        // depends on BuildEntries.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsBrowsing));
        OnPropertyChanged(nameof(EditTitle));
        OnPropertyChanged(nameof(EditSubtitle));
    }

    partial void OnActionStatusChanged(string? value)
    {
        // Keeps the derived flag in step with the status text.
        OnPropertyChanged(nameof(HasActionStatus));
    }

    private IModBrowserService? _browserService;
    private IModGroupStore? _groupStore;
    private readonly IInstanceManagerService? _instances;
    private readonly BuildModsService? _buildMods;
    private readonly ModsEditSession? _session;
    private readonly IDialogService? _dialogs;
    private readonly ISidebarNavigationService? _pages;
    private readonly BuildPageRequest? _buildPage;
    /// <summary>
    /// The revision each tab id last loaded under, keyed by ordinal id.
    /// </summary>
    private readonly Dictionary<string, int> _tabCriteriaRevisions = new(StringComparer.Ordinal);
    /// <summary>
    /// The global criteria counter. It starts at 0 and grows by one on every filter or search
    /// change.
    /// </summary>
    private int _criteriaRevision;
    private bool _disposed;
}
