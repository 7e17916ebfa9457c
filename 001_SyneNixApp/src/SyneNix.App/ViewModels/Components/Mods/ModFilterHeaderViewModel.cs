/*
 * Drives the mods filter bar, which has four drop-down menus: game version, loader, category and
 * sort order. The constructor fills each menu with a fixed list of options. Picking an option runs
 * the matching Select method, which marks that option as the only selected one, stores it and
 * closes its menu. The generated change hook then refreshes the button caption and calls
 * PublishFilterChanged, which raises FilterChanged with a fresh ModFilterState. A flag holds that
 * event back while defaults are applied, and opening any menu closes the other three.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Mods;

public partial class ModFilterHeaderViewModel : ViewModelBase
{
    /// <summary>
    /// While this is false, PublishFilterChanged still raises PropertyChanged for CurrentFilter but
    /// skips FilterChanged. It starts false, so the constructor's four default selections stay
    /// silent.
    /// </summary>
    private bool _canPublishChanges;

    public ModFilterHeaderViewModel()
    {
        CreateVersions(); CreateLoaders(); CreateCategories(); CreateSortOptions();
        // The version default is looked up by value, so First throws if "1.20.1" is removed from
        // CreateVersions. The other defaults are the first entries: the "any" options and
        // Popularity.
        SelectVersion(Versions.First(option => string.Equals(option.Version, "1.20.1", StringComparison.OrdinalIgnoreCase))); SelectLoader(Loaders[0]); SelectCategory(Categories[0]); SelectSort(SortOptions[0]);
        _canPublishChanges = true;
    }

    /// <summary>
    /// Raised after each real selection change and once at the end of Reset, carrying the filter as
    /// it stands after the change.
    /// </summary>
    public event EventHandler<ModFilterChangedEventArgs>? FilterChanged;
    public ObservableCollection<ModVersionFilterOptionViewModel> Versions { get; } = new();
    public ObservableCollection<ModLoaderFilterOptionViewModel> Loaders { get; } = new();
    public ObservableCollection<ModCategoryFilterOptionViewModel> Categories { get; } = new();
    public ObservableCollection<ModSortOptionViewModel> SortOptions { get; } = new();

    [ObservableProperty] public partial ModVersionFilterOptionViewModel SelectedVersion { get; private set; }
    [ObservableProperty] public partial ModLoaderFilterOptionViewModel SelectedLoader { get; private set; }
    [ObservableProperty] public partial ModCategoryFilterOptionViewModel SelectedCategory { get; private set; }
    [ObservableProperty] public partial ModSortOptionViewModel SelectedSort { get; private set; }
    [ObservableProperty] public partial bool IsVersionMenuOpen { get; set; }
    [ObservableProperty] public partial bool IsLoaderMenuOpen { get; set; }
    [ObservableProperty] public partial bool IsCategoryMenuOpen { get; set; }
    [ObservableProperty] public partial bool IsSortMenuOpen { get; set; }

    /// <summary>
    /// The null checks cover the time during construction before each Selected property has been
    /// set.
    /// </summary>
    public string VersionButtonText => Loc.F("Версия: {0}", SelectedVersion?.Title ?? Loc.T("Любая"));
    public string LoaderButtonText => Loc.F("Загрузчик: {0}", SelectedLoader?.Title ?? Loc.T("Все"));
    /// <summary>
    /// The all-categories option has a null Id, so while it is selected the button shows a generic
    /// label instead of its title.
    /// </summary>
    public string CategoryButtonText => SelectedCategory?.Id is null ? Loc.T("Категория") : SelectedCategory.Title;
    public string SortButtonText => SelectedSort?.Title ?? Loc.T("Популярность");
    /// <summary>
    /// A new record is built on every read. A null field means no restriction, and the sort falls
    /// back to Popularity.
    /// </summary>
    public ModFilterState CurrentFilter => new(SelectedVersion?.Version, SelectedLoader?.Loader, SelectedCategory?.Id, SelectedSort?.Mode ?? ModSortMode.Popularity);

    /// <summary>
    /// Restores the defaults with the event held back, then publishes exactly one FilterChanged
    /// even if nothing changed, so listeners react once instead of up to four times.
    /// </summary>
    public void Reset()
    {
        _canPublishChanges = false;
        try
        {
            SelectVersion(Versions.First(option => string.Equals(option.Version, "1.20.1", StringComparison.OrdinalIgnoreCase)));
            SelectLoader(Loaders[0]);
            SelectCategory(Categories[0]);
            SelectSort(SortOptions[0]);
        }
        finally
        {
            // Restored in finally so that an exception during a selection cannot leave
            // FilterChanged silenced for good.
            _canPublishChanges = true;
        }

        PublishFilterChanged();
    }

    private void CreateVersions()
    {
        // The null value marks the "any version" entry.
        AddVersion(null, Loc.T("Любая"));
        AddVersion("1.21.1", "1.21.1");
        AddVersion("1.20.1", "1.20.1");
        AddVersion("1.19.4", "1.19.4");
        AddVersion("1.18.2", "1.18.2");
        AddVersion("1.16.5", "1.16.5");
    }
    private void CreateLoaders() { AddLoader(null, Loc.T("Все")); AddLoader("Fabric", "Fabric"); AddLoader("Forge", "Forge"); AddLoader("Quilt", "Quilt"); AddLoader("NeoForge", "NeoForge"); }
    private void CreateCategories() { AddCategory(null, Loc.T("Все категории")); AddCategory("adventure", Loc.T("Приключения")); AddCategory("technology", Loc.T("Технологии")); AddCategory("magic", Loc.T("Магия")); AddCategory("storage", Loc.T("Хранилища")); AddCategory("worldgen", Loc.T("Генерация мира")); AddCategory("utility", Loc.T("Утилиты")); }
    private void CreateSortOptions() { AddSort(ModSortMode.Popularity, Loc.T("Популярность")); AddSort(ModSortMode.Downloads, Loc.T("Загрузки")); AddSort(ModSortMode.Rating, Loc.T("Рейтинг")); AddSort(ModSortMode.Alphabetical, Loc.T("По названию")); }
    /// <summary>
    /// Each option gets the matching Select method as its callback, so its command routes back
    /// here.
    /// </summary>
    private void AddVersion(string? version, string title) => Versions.Add(new ModVersionFilterOptionViewModel(version, title, SelectVersion));
    private void AddLoader(string? loader, string title) => Loaders.Add(new ModLoaderFilterOptionViewModel(loader, title, SelectLoader));
    private void AddCategory(string? id, string title) => Categories.Add(new ModCategoryFilterOptionViewModel(id, title, SelectCategory));
    private void AddSort(ModSortMode mode, string title) => SortOptions.Add(new ModSortOptionViewModel(mode, title, SelectSort));

    /// <summary>
    /// The generated setter calls the change hook only when the assigned option differs from the
    /// stored one. Picking the option that is already selected just closes the menu and publishes
    /// nothing.
    /// </summary>
    private void SelectVersion(ModVersionFilterOptionViewModel selected) { foreach (var option in Versions) option.IsSelected = option == selected; SelectedVersion = selected; IsVersionMenuOpen = false; }
    private void SelectLoader(ModLoaderFilterOptionViewModel selected) { foreach (var option in Loaders) option.IsSelected = option == selected; SelectedLoader = selected; IsLoaderMenuOpen = false; }
    private void SelectCategory(ModCategoryFilterOptionViewModel selected) { foreach (var option in Categories) option.IsSelected = option == selected; SelectedCategory = selected; IsCategoryMenuOpen = false; }
    private void SelectSort(ModSortOptionViewModel selected) { foreach (var option in SortOptions) option.IsSelected = option == selected; SelectedSort = selected; IsSortMenuOpen = false; }

    private void PublishFilterChanged()
    {
        OnPropertyChanged(nameof(CurrentFilter));
        if (!_canPublishChanges)
            return;

        FilterChanged?.Invoke(this, new ModFilterChangedEventArgs(CurrentFilter));
    }

    partial void OnSelectedVersionChanged(ModVersionFilterOptionViewModel value) { OnPropertyChanged(nameof(VersionButtonText)); PublishFilterChanged(); }
    partial void OnSelectedLoaderChanged(ModLoaderFilterOptionViewModel value) { OnPropertyChanged(nameof(LoaderButtonText)); PublishFilterChanged(); }
    partial void OnSelectedCategoryChanged(ModCategoryFilterOptionViewModel value) { OnPropertyChanged(nameof(CategoryButtonText)); PublishFilterChanged(); }
    partial void OnSelectedSortChanged(ModSortOptionViewModel value) { OnPropertyChanged(nameof(SortButtonText)); PublishFilterChanged(); }
    /// <summary>
    /// Opening a menu closes the other three. Their hooks then receive false and do nothing, so the
    /// calls do not recurse.
    /// </summary>
    partial void OnIsVersionMenuOpenChanged(bool value) { if (value) { IsLoaderMenuOpen = false; IsCategoryMenuOpen = false; IsSortMenuOpen = false; } }
    partial void OnIsLoaderMenuOpenChanged(bool value) { if (value) { IsVersionMenuOpen = false; IsCategoryMenuOpen = false; IsSortMenuOpen = false; } }
    partial void OnIsCategoryMenuOpenChanged(bool value) { if (value) { IsVersionMenuOpen = false; IsLoaderMenuOpen = false; IsSortMenuOpen = false; } }
    partial void OnIsSortMenuOpenChanged(bool value) { if (value) { IsVersionMenuOpen = false; IsLoaderMenuOpen = false; IsCategoryMenuOpen = false; } }
}

/// <summary>
/// A null field stands for no restriction on that criterion.
/// </summary>
public sealed record ModFilterState(string? MinecraftVersion, string? Loader, string? CategoryId, ModSortMode SortMode);

public sealed class ModFilterChangedEventArgs(ModFilterState filter) : EventArgs
{
    public ModFilterState Filter { get; } = filter ?? throw new ArgumentNullException(nameof(filter));
}

public sealed partial class ModVersionFilterOptionViewModel : ViewModelBase
{
    private readonly Action<ModVersionFilterOptionViewModel> _selectAction;

    public ModVersionFilterOptionViewModel(string? version, string title, Action<ModVersionFilterOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);
        // A blank version becomes null, which IsAny reports as the any-version option.
        Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public string? Version { get; }
    public string Title { get; }
    public bool IsAny => Version is null;
    [ObservableProperty] public partial bool IsSelected { get; set; }
    /// <summary>
    /// The generated SelectCommand passes this option to the owner's callback, which then updates
    /// IsSelected on every option in the list.
    /// </summary>
    [RelayCommand] private void Select() => _selectAction(this);
}
