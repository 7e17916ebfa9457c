/*
 * Presents the game instance list owned by PlayViewModel as a searchable, filterable, sorted page,
 * alongside an optional imported-packs tab taken from ModsViewModel. Every change to the search
 * text, kind chip, sort choice or underlying instance collection reruns ApplyFilter. ApplyFilter
 * rebuilds VisibleInstances and recomputes the empty-state flags and count text. Activation loads
 * the instances first, then the imported tab if that section is showing, and starts a background
 * disk-usage measurement. Switching sections raises the section flags and loads the imported tab
 * on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Storage;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.Presentation.Mvvm;
using SyneNix.Core.Localization;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Raw data behind MainView.LibraryPage.
/// Sections in one page: game modpacks and imported packs.
/// </summary>
public partial class LibraryViewModel : PageViewModelBase
{
    /// <summary>
    /// Indexes match SectionIndex: 0 shows instances, 1 shows imported packs.
    /// </summary>
    public static readonly IReadOnlyList<string> Sections =
        [Loc.T("Игровые сборки"), Loc.T("Импортированные")];

    /// <summary>Filter chips for game modpacks: all, own packs or tracked servers.</summary>
    public static readonly IReadOnlyList<string> KindFilters =
        [Loc.T("Все"), Loc.T("Свои"), Loc.T("Серверы CalbeTia")];

    /// <summary>
    /// Indexes match SortIndex as interpreted in ApplyFilter; any other value falls back to
    /// last-played order.
    /// </summary>
    public static readonly IReadOnlyList<string> SortOrders =
        [Loc.T("Последний запуск"), Loc.T("Название"), Loc.T("Время в игре")];

    public ObservableCollection<InstanceItemViewModel> VisibleInstances { get; } = new();

    [ObservableProperty] private string filter = string.Empty;
    [ObservableProperty] public partial bool HasInstances { get; private set; }
    [ObservableProperty] public partial bool IsFilteredEmpty { get; private set; }
    [ObservableProperty] public partial string CountText { get; private set; } = string.Empty;
    [ObservableProperty] private int sectionIndex;
    [ObservableProperty] private int kindFilterIndex;
    [ObservableProperty] private int sortIndex;
    [ObservableProperty] public partial string? StorageText { get; private set; }

    public LibraryViewModel(PlayViewModel play, ModsViewModel? mods = null)
    {
        Play = play ?? throw new ArgumentNullException(nameof(play));
        Mods = mods;
        Title = Loc.T("Сборки");

        // Any add, remove or reset in the source collection rebuilds the visible list.
        Play.Instances.CollectionChanged += OnInstancesChanged;
        ApplyFilter();
    }

    /// <summary>
    /// Creates its own empty PlayViewModel with no collection subscription and no initial filter
    /// pass, so VisibleInstances stays empty and Mods stays null.
    /// </summary>
    protected LibraryViewModel()
    {
        Play = new PlayViewModel();
        Title = Loc.T("Сборки");
    }

    public PlayViewModel Play { get; }
    public ModsViewModel? Mods { get; }
    public ModCatalogTabViewModel? ImportedTab => Mods?.MyModpacksTab;
    public bool IsInstancesSection => SectionIndex == 0;
    public bool IsImportedSection => SectionIndex == 1;

    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Imported packs load here only when their section is already selected; otherwise
        // selecting it later triggers the load.
        await Play.ActivateInstancesAsync(cancellationToken);
        if (IsImportedSection && ImportedTab != null)
            await ImportedTab.EnsureLoadedAsync();
        // Not awaited, so activation finishes before the storage size is known.
        _ = UpdateStorageTextAsync(cancellationToken);
    }

    [RelayCommand]
    private void Import()
    {
        Mods?.RequestImportCommand.Execute(null);
    }

    private async Task UpdateStorageTextAsync(CancellationToken cancellationToken)
    {
        // Directories are read on the calling thread; only the size walk runs in the background.
        var dirs = Play.Instances.Select(i => i.Profile.Instance.Directory).ToArray();
        if (dirs.Length == 0) { StorageText = null; return; }
        // The token can stop the work only before it starts; a walk already running completes.
        var bytes = await Task.Run(() => StorageUsage.DirectorySize(dirs), cancellationToken);
        StorageText = Loc.T("На диске: ") + StorageUsage.Format(bytes);
    }

    private void OnInstancesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    partial void OnFilterChanged(string value) => ApplyFilter();
    partial void OnSectionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsInstancesSection));
        OnPropertyChanged(nameof(IsImportedSection));
        // Started without awaiting, so the section switch does not wait for loading.
        if (value == 1 && ImportedTab != null)
            _ = ImportedTab.EnsureLoadedAsync();
    }
    partial void OnKindFilterIndexChanged(int value) => ApplyFilter();
    partial void OnSortIndexChanged(int value) => ApplyFilter();

    private void ApplyFilter()
    {
        // A blank or whitespace-only query matches every instance.
        var query = Filter.Trim();
        var filtered = Play.Instances.Where(item =>
            query.Length == 0
            || item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || item.VersionText.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        // Index 1 keeps non-server instances, 2 keeps only server ones; any other index keeps all.
        filtered = KindFilterIndex switch
        {
            1 => filtered.Where(i => !i.IsServerInstance),
            2 => filtered.Where(i => i.IsServerInstance),
            _ => filtered
        };

        IEnumerable<InstanceItemViewModel> ordered = SortIndex switch
        {
            1 => filtered.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
            2 => filtered
                .OrderByDescending(i => i.Profile.Instance.TotalPlayMinutes)
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => filtered
                .OrderByDescending(i => i.Profile.Instance.LastPlayedAtUtc ?? DateTimeOffset.MinValue)
                .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        // Evaluated once, so the visible list and the found count use the same result.
        var items = ordered.ToArray();
        VisibleInstances.Clear();
        foreach (var item in items)
            VisibleInstances.Add(item);

        HasInstances = Play.Instances.Count > 0;
        // True only when instances exist but the current filters hide all of them, separating
        // "nothing matches" from "no instances".
        IsFilteredEmpty = HasInstances && items.Length == 0;
        // With 5 instances and a query matching 2, the found form shows 2 of 5; with no query and
        // kind index 0 it shows the plain total, whatever the sort.
        CountText = !HasInstances
            ? string.Empty
            : query.Length == 0 && KindFilterIndex == 0
            ? Loc.F("Сборок: {0}", Play.Instances.Count)
            : Loc.F("Найдено {0} из {1}", items.Length, Play.Instances.Count);
    }
}
