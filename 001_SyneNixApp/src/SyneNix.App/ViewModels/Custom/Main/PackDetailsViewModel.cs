/*
 * Backs the page for one imported mod set. On activation it copies the set from the page request
 * into Pack, fills the fact list and up to 200 entry lines, and keeps the properties derived from
 * Pack in step through OnPackChanged. Commands then act on that set: they create a game instance
 * that refers to it by id, replace its entries from a fresh modpack file after a diff and a
 * confirmation, export it, or delete it once no instance profile lists it. Every service is
 * optional, and each action returns quietly when a service it needs is null. Each outcome is shown
 * through StatusMessage and IsStatusError, which Report sets.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Страница одной импортированной сборки: её состав из набора и действия с самой сборкой.</summary>
public partial class PackDetailsViewModel : PageViewModelBase, IBreadcrumbTitle
{
    /// <summary>Сколько записей состава показано; остальные — одной строкой «и ещё N».</summary>
    public const int MaxEntriesShown = 200;

    /// <summary>Загрузчики, из которых можно создать игровую сборку.</summary>
    private static readonly HashSet<string> Loaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "vanilla", "fabric", "forge", "neoforge", "quilt"
    };

    /// <summary>
    /// ActivateAsync reads the set from this request. UpdateFromFileAsync hands the saved set to
    /// its Set method before calling ActivateAsync again, so the page re-reads the set through the
    /// request instead of assigning Pack directly.
    /// </summary>
    private readonly PackPageRequest _request;
    private readonly IModGroupStore? _groups;
    private readonly IModBrowserService? _browser;
    private readonly IInstanceManagerService? _instances;
    private readonly IDialogService? _dialogs;
    private readonly ISidebarNavigationService? _pages;
    private readonly BuildPageRequest? _buildPage;
    private readonly PlayViewModel? _play;
    /// <summary>
    /// The library view model is used to reload its imported tab after an update or a delete, and
    /// to set its section index when going back.
    /// </summary>
    private readonly LibraryViewModel? _library;

    public PackDetailsViewModel(PackPageRequest request, IModGroupStore? groups = null, IModBrowserService? browser = null,
        IInstanceManagerService? instances = null, IDialogService? dialogs = null, ISidebarNavigationService? pages = null,
        BuildPageRequest? buildPage = null, PlayViewModel? play = null, LibraryViewModel? library = null)
    {
        _request = request;
        _groups = groups;
        _browser = browser;
        _instances = instances;
        _dialogs = dialogs;
        _pages = pages;
        _buildPage = buildPage;
        _play = play;
        _library = library;
        Title = Loc.T("Импортированная сборка");
    }

    /// <summary>Конструктор для дизайнера: страница без набора.</summary>
    protected PackDetailsViewModel()
    {
        // Every service stays null here, so each command exits at its first guard and BackAsync
        // completes without navigating.
        _request = new PackPageRequest();
        Title = Loc.T("Импортированная сборка");
    }

    [ObservableProperty]
    private ModGroup? pack;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isStatusError;

    /// <summary>
    /// True while CreateAsync runs. It turns CanCreateBuild false for that time, and the finally
    /// block resets it even when creation throws.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateBuild))]
    private bool isCreating;

    public ObservableCollection<BuildFactViewModel> Facts { get; } = [];

    public ObservableCollection<PackEntryLineViewModel> Entries { get; } = [];

    public string? BreadcrumbTitle => Pack?.Name;

    public bool HasPack => Pack is not null;

    public bool IsMissing => Pack is null;

    public string? Description => Pack?.Description;

    public bool HasDescription => !string.IsNullOrWhiteSpace(Pack?.Description);

    /// <summary>
    /// For example, a set with 250 entries shows 200 lines, and this text carries the remaining 50.
    /// With 200 entries or fewer the text is null.
    /// </summary>
    public string? MoreEntriesText => Pack is { Entries.Count: > MaxEntriesShown } pack
        ? Loc.F("…и ещё {0}", pack.Entries.Count - MaxEntriesShown)
        : null;

    /// <summary>Почему из набора нельзя создать сборку: загрузчик или версия игры в нём не годятся.</summary>
    public string? CreateRefusal => Pack is { } pack
        ? Loaders.Contains(pack.Loader) && IsVersion(pack.MinecraftVersion)
            ? null
            : Loc.T("В сборке не указаны версия Minecraft или загрузчик. Создайте игровую сборку в «Сборки» → «Создать» и выберите там этот набор модов.")
        : null;

    /// <summary>
    /// CreateRefusal needs a loader from the Loaders set and a version that passes IsVersion. That
    /// version must be at most 32 characters, start with an ASCII digit and hold only ASCII
    /// letters, digits and '.', '-', '_' or '+'. For example, '1.20.1' passes, while 'v1.20' fails
    /// on its first character.
    /// </summary>
    public bool CanCreateBuild => Pack is not null && CreateRefusal is null && !IsCreating;

    /// <summary>
    /// Rebuilds the page synchronously from the request on every call. Both collections are cleared
    /// first, so repeated activations, including the one after an update, do not duplicate lines.
    /// </summary>
    public override Task ActivateAsync(CancellationToken cancellationToken)
    {
        Pack = _request.Pack;
        StatusMessage = null;

        Facts.Clear();
        Entries.Clear();
        // When there is no set, the lists stay empty and IsMissing is true.
        if (Pack is not { } pack)
        {
            return Task.CompletedTask;
        }

        Facts.Add(new(Loc.T("Загрузчик"), string.IsNullOrWhiteSpace(pack.Loader) ? Loc.T("не указан") : pack.Loader));
        Facts.Add(new(Loc.T("Версия Minecraft"), string.IsNullOrWhiteSpace(pack.MinecraftVersion) ? Loc.T("не указана") : pack.MinecraftVersion));
        Facts.Add(new(Loc.T("Модификаций"), pack.Entries.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        Facts.Add(new(Loc.T("Обязательных"), pack.Entries.Count(entry => entry.Required).ToString(System.Globalization.CultureInfo.CurrentCulture)));
        // The import time is converted to local time and printed with a fixed day.month.year
        // pattern under invariant culture, whatever the UI culture is.
        Facts.Add(new(Loc.T("Импортирована"), pack.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)));

        // Only the first MaxEntriesShown entries get line view models, and MoreEntriesText counts
        // the rest.
        foreach (var entry in pack.Entries.Take(MaxEntriesShown))
        {
            Entries.Add(new PackEntryLineViewModel(entry));
        }

        return Task.CompletedTask;
    }

    /// <summary>Игровая сборка из набора: фиксированный список модов вместо загрузки по меткам.</summary>
    [RelayCommand]
    private async Task CreateBuildAsync()
    {
        // Because CreateRefusal is checked again here, a set with an unlisted loader or a version
        // failing IsVersion never reaches CreateAsync, whatever invoked the command.
        if (Pack is not { } pack || _instances is null || _dialogs is null || CreateRefusal is not null)
        {
            return;
        }

        // Имя проверяется так же, как на вкладке «Играть».
        if (_play is not null)
        {
            // The Play view model is activated before the dialog opens, so its BuildNameProblem,
            // used below as the validator, runs after that activation.
            await _play.ActivateInstancesAsync(CancellationToken.None);
        }

        // The suggested name is cut to the 64-character input limit and then trimmed at the end,
        // so a 70-character set name becomes its first 64 characters. When _play is null, the
        // validator returns null for every text.
        var dialog = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Создать игровую сборку"),
            Message = Loc.F("Будет создана сборка {0} {1} с модами этой сборки ({2}). Файлы скачаются при первом запуске.",
                pack.Loader, pack.MinecraftVersion, pack.Entries.Count),
            InputLabel = Loc.T("Название сборки"),
            InputText = pack.Name.Length > 64 ? pack.Name[..64].TrimEnd() : pack.Name,
            InputMaxLength = 64,
            Validate = text => _play?.BuildNameProblem(text),
            ConfirmText = Loc.T("Создать")
        });
        // Cancelling, or confirming with null text, ends the command before IsCreating is set.
        if (!dialog.Confirmed || dialog.Text is not { } name)
        {
            return;
        }

        IsCreating = true;
        try
        {
            // The instance gets the loader in lower case and refers to the set by its id string in
            // ModGroupIds, rather than by a copy of the entries.
            var created = await _instances.CreateAsync(
                new CreateInstanceRequest(name, pack.MinecraftVersion, pack.Loader.ToLowerInvariant(), null, new InstanceRuntimeSettings(), ModGroupIds: [pack.Id.ToString()]),
                CancellationToken.None);
            Report(Loc.F("Сборка «{0}» создана.", created.Instance.Name), false);
            if (_buildPage is not null && _pages is not null)
            {
                // The build page opens on its 'overview' section for the new instance, but only
                // when both the build page request and the navigation service exist.
                _buildPage.Set(created.Instance.Id, "overview");
                await _pages.NavigateAsync("build");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Report(Loc.T("Не удалось создать сборку: нет доступа к папке данных лаунчера или диск заполнен."), true);
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>Обновление состава набора из файла сборки с той же версией игры и тем же загрузчиком.</summary>
    public async Task UpdateFromFileAsync(string path)
    {
        if (Pack is not { } pack || _browser is null || _groups is null)
        {
            return;
        }

        var imported = await _browser.ImportModpackAsync(path, CancellationToken.None);
        // A failed import, or a result without an ImportedGroup, is reported with the service's
        // message and leaves the set untouched.
        if (!imported.Success || imported.ImportedGroup is not { } fresh)
        {
            Report(Loc.F("Файл не подходит: {0}", imported.Message), true);
            return;
        }

        // The game version and the loader must match the current set, ignoring case.
        if (!string.Equals(fresh.MinecraftVersion, pack.MinecraftVersion, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(fresh.Loader, pack.Loader, StringComparison.OrdinalIgnoreCase))
        {
            Report(Loc.F("В файле другая версия игры или загрузчик ({0} {1}). Импортируйте его как новую сборку.",
                fresh.Loader, fresh.MinecraftVersion), true);
            return;
        }

        // For example, a current set {A 1.0, B 2.0} and a fresh one {B 2.1, C 1.0} give added [C],
        // removed [A] and changed [B]. With three empty lists nothing is saved.
        var (added, removed, changed) = Compare(pack.Entries, fresh.Entries);
        if (added.Count + removed.Count + changed.Count == 0)
        {
            Report(Loc.T("В файле тот же состав — обновлять нечего."), false);
            return;
        }

        // Without a dialog service the update is applied without asking.
        if (_dialogs is not null)
        {
            // Each category lists at most eight names and adds an ellipsis when it holds more.
            var details = new List<string>();
            if (added.Count > 0)
            {
                details.Add(Loc.F("Добавится: {0}", string.Join(", ", added.Take(8)) + (added.Count > 8 ? "…" : string.Empty)));
            }

            if (removed.Count > 0)
            {
                details.Add(Loc.F("Уберётся: {0}", string.Join(", ", removed.Take(8)) + (removed.Count > 8 ? "…" : string.Empty)));
            }

            if (changed.Count > 0)
            {
                details.Add(Loc.F("Другая версия: {0}", string.Join(", ", changed.Take(8)) + (changed.Count > 8 ? "…" : string.Empty)));
            }

            if (!(await _dialogs.ShowAsync(new DialogRequest
            {
                Title = Loc.F("Обновить «{0}»?", pack.Name),
                Message = Loc.T("Список модов заменится составом из файла. Игровые сборки, созданные из неё, получат новый состав при следующем запуске; файлы убранных модов перенесутся в папку .ft-replaced сборки, а не удалятся."),
                Details = details,
                ConfirmText = Loc.T("Обновить")
            })).Confirmed)
            {
                return;
            }
        }

        // Only Entries and Description come from the file, and the id, name, loader and version
        // are kept. A blank fresh description keeps the old one.
        var updated = pack with
        {
            Entries = fresh.Entries,
            Description = string.IsNullOrWhiteSpace(fresh.Description) ? pack.Description : fresh.Description
        };
        // The save happens before the request is updated and the page is re-activated, so the page
        // redraws from the stored set. Report must follow ActivateAsync, because activation clears
        // StatusMessage.
        await _groups.SaveGroupAsync(updated, CancellationToken.None);
        _request.Set(updated);
        await ActivateAsync(CancellationToken.None);
        Report(Loc.F("Сборка обновлена: +{0}, −{1}, другая версия: {2}.", added.Count, removed.Count, changed.Count), false);

        // The library's imported tab is reloaded so that its list shows the new entries.
        if (_library?.ImportedTab is { } tab)
        {
            await tab.ReloadAsync(CancellationToken.None);
        }
    }

    /// <summary>Сохраняет набор файлом в выбранную папку — его можно импортировать снова или передать другому.</summary>
    public async Task ExportToAsync(string path)
    {
        if (Pack is not { } pack || _browser is null)
        {
            return;
        }

        try
        {
            // The value returned by ExportGroupAsync is what the success message shows.
            var file = await _browser.ExportGroupAsync(pack, path, CancellationToken.None);
            Report(Loc.F("Сборка сохранена: {0}", file), false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Report(Loc.T("Не удалось сохранить сборку: нет доступа к папке или диск заполнен."), true);
        }
    }

    /// <summary>Разница состава между текущим набором и свежеимпортированным: добавлено, убрано, другая версия.</summary>
    public static (IReadOnlyList<string> Added, IReadOnlyList<string> Removed, IReadOnlyList<string> Changed) Compare(
        IReadOnlyList<ModGroupEntry> current, IReadOnlyList<ModGroupEntry> fresh)
    {
        // Entries are keyed by source and project id. When one list holds several entries with the
        // same key, only the first is used.
        var before = current.GroupBy(entry => (entry.Source, entry.ProjectId)).ToDictionary(group => group.Key, group => group.First());
        var after = fresh.GroupBy(entry => (entry.Source, entry.ProjectId)).ToDictionary(group => group.Key, group => group.First());
        // Names of added entries come from the fresh list, and names of removed entries come from
        // the current one.
        var added = after.Keys.Except(before.Keys).Select(key => after[key].Name).ToList();
        var removed = before.Keys.Except(after.Keys).Select(key => before[key].Name).ToList();
        // Versions are compared ordinally, so a difference in letter case alone counts as a
        // change. Names for changed entries are taken from the fresh entries.
        var changed = after.Keys.Intersect(before.Keys)
            .Where(key => !string.Equals(after[key].Version, before[key].Version, StringComparison.Ordinal))
            .Select(key => after[key].Name).ToList();
        return (added, removed, changed);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Pack is not { } pack || _groups is null || _dialogs is null)
        {
            return;
        }

        // Набор, которым пользуются игровые сборки, не удаляется.
        if (_instances is not null)
        {
            // Profiles are matched on the set's id string, ignoring case. The refusal names at
            // most five of the using instances.
            var packId = pack.Id.ToString();
            var users = (await _instances.GetProfilesAsync(CancellationToken.None))
                .Where(profile => profile.ModGroupIds.Contains(packId, StringComparer.OrdinalIgnoreCase))
                .Select(profile => profile.Instance.Name).ToArray();
            if (users.Length > 0)
            {
                Report(Loc.F("Сборку нельзя удалить: её моды используют игровые сборки: {0}. Сначала удалите их или уберите из них этот набор.", string.Join(", ", users.Take(5))), true);
                return;
            }
        }

        // The danger confirmation is shown only after the usage check passes, or is skipped when
        // there is no instance service.
        if (!(await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.F("Удалить «{0}»?", pack.Name),
            Message = Loc.T("Импортированная сборка исчезнет из списка. Файл, из которого она импортирована, не трогается — её можно импортировать снова."),
            ConfirmText = Loc.T("Удалить"),
            IsDanger = true
        })).Confirmed)
        {
            return;
        }

        try
        {
            // When the delete fails, the method stops before reloading the tab or navigating back.
            await _groups.DeleteGroupAsync(pack.Id, CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Report(Loc.T("Не удалось удалить: нет доступа к папке данных лаунчера."), true);
            return;
        }

        if (_library?.ImportedTab is { } tab)
        {
            await tab.ReloadAsync(CancellationToken.None);
        }

        // After a successful delete, the page goes back to the builds list through the same path
        // as the back command.
        await BackAsync();
    }

    [RelayCommand]
    private Task BackAsync()
    {
        if (_library is not null)
        {
            // The library's section index is set to 1 before navigating to the builds page.
            _library.SectionIndex = 1;
        }

        // Without a navigation service the method completes without navigating.
        return _pages?.NavigateAsync("builds") ?? Task.CompletedTask;
    }

    /// <summary>
    /// Every status outcome in this class goes through here, which sets the text and the error flag
    /// together.
    /// </summary>
    private void Report(string message, bool isError)
    {
        StatusMessage = message;
        IsStatusError = isError;
    }

    /// <summary>Версия игры без служебных путей и команд — чтобы не создать сборку с подсунутым значением.</summary>
    private static bool IsVersion(string value) => !string.IsNullOrWhiteSpace(value)
                                                   && value.Length <= 32
                                                   && char.IsAsciiDigit(value[0])
                                                   && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '_' or '+');

    /// <summary>
    /// The properties derived from Pack have no backing fields, so each change notification is
    /// raised here by hand. The page title follows the set's name, and the default title returns
    /// when Pack becomes null.
    /// </summary>
    partial void OnPackChanged(ModGroup? value)
    {
        OnPropertyChanged(nameof(BreadcrumbTitle));
        OnPropertyChanged(nameof(HasPack));
        OnPropertyChanged(nameof(IsMissing));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(HasDescription));
        OnPropertyChanged(nameof(MoreEntriesText));
        OnPropertyChanged(nameof(CreateRefusal));
        OnPropertyChanged(nameof(CanCreateBuild));
        Title = value?.Name ?? Loc.T("Импортированная сборка");
    }

    /// <summary>
    /// Raises CanCreateBuild whenever IsCreating changes, so bindings see the command become
    /// available again after creation.
    /// </summary>
    partial void OnIsCreatingChanged(bool value) => OnPropertyChanged(nameof(CanCreateBuild));
}
