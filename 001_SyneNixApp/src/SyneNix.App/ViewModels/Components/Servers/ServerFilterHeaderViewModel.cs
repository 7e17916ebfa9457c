/*
 * Drives the server filter bar: a tag list, a version list and a sort list, each with its own
 * dropdown. Every option holds a callback into SelectTag, SelectVersion or SelectSort. These
 * callbacks mark the chosen option exclusively, store it and close its menu. The generated change
 * hooks then refresh the button text and call PublishFilterChanged. PublishFilterChanged raises
 * FilterChanged with a fresh ServerFilterState unless publishing is suppressed. Opening one menu
 * closes the others.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

public partial class ServerFilterHeaderViewModel : ViewModelBase
{
    /// <summary>
    /// This flag is false while the constructor or Reset applies selections in bulk, so that
    /// per-property changes do not raise FilterChanged.
    /// </summary>
    private bool _canPublishChanges;

    public ObservableCollection<ServerFilterTagViewModel> Tags { get; } = new();

    public ObservableCollection<ServerVersionFilterOptionViewModel> Versions { get; } = new();

    public ObservableCollection<ServerSortOptionViewModel> SortOptions { get; } = new();

    [ObservableProperty]
    public partial ServerFilterTagViewModel? SelectedTag { get; private set; }

    [ObservableProperty]
    public partial ServerVersionFilterOptionViewModel? SelectedVersion { get; private set; }

    [ObservableProperty]
    public partial ServerSortOptionViewModel? SelectedSort { get; private set; }

    [ObservableProperty]
    public partial bool IsTagMenuOpen { get; set; }

    [ObservableProperty]
    public partial bool IsVersionMenuOpen { get; set; }

    [ObservableProperty]
    public partial bool IsSortMenuOpen { get; set; }

    public string TagButtonText => Loc.F("{0}", SelectedTag?.Title ?? Loc.T("Все"));

    public string VersionButtonText => Loc.F("Версия: {0}", SelectedVersion?.Title ?? Loc.T("Любая"));

    public string SortButtonText => Loc.F("Сортировка: {0}", SelectedSort?.Title ?? Loc.T("Пинг"));

    /// <summary>
    /// A null TagId or Version means no restriction, matching the "all" and "any" entries. Sorting
    /// falls back to Ping when nothing is selected.
    /// </summary>
    public ServerFilterState CurrentFilter => new(
        SelectedTag?.Id,
        SelectedVersion?.Version,
        SelectedSort?.Mode ?? ServerSortMode.Ping);

    public event EventHandler<ServerFilterChangedEventArgs>? FilterChanged;

    public ServerFilterHeaderViewModel()
    {
        CreateDefaultTags();
        CreateDefaultVersions();
        CreateSortOptions();
        // Index 0 of each list is the default: null tag, null version, Ping. Reset relies on this
        // order.
        SelectTag(Tags[0]);
        SelectVersion(Versions[0]);
        SelectSort(SortOptions[0]);
        _canPublishChanges = true;
    }

    /// <summary>
    /// Restores the defaults without per-property events, then raises FilterChanged exactly once.
    /// This happens even when every selection was already the default. For example, resetting from
    /// tag PvP and sort Rating gives one event, not two.
    /// </summary>
    public void Reset()
    {
        _canPublishChanges = false;
        // The finally block turns publishing back on even if a property-change handler throws.
        try
        {
            SelectTag(Tags[0]);
            SelectVersion(Versions[0]);
            SelectSort(SortOptions[0]);
        }
        finally
        {
            _canPublishChanges = true;
        }

        PublishFilterChanged();
    }

    private void CreateDefaultTags()
    {
        AddTag(null, Loc.T("Все"));
        AddTag("pve", "PvE");
        AddTag("pvp", "PvP");
        AddTag("tech", "Tech");
        AddTag("rp", "RP");
        AddTag("rpg", "RPG");
        AddTag("modded", "Modded");
        AddTag("vanilla", "Vanilla");
        AddTag("skyblock", "SkyBlock");
        AddTag("minigames", "MiniGames");
        AddTag("hardcore", "Hardcore");
    }

    private void CreateDefaultVersions()
    {
        AddVersion(null, Loc.T("Любая"));
        AddVersion("1.21.1", "1.21.1");
        AddVersion("1.20.1", "1.20.1");
        AddVersion("1.19.4", "1.19.4");
        AddVersion("1.18.2", "1.18.2");
        AddVersion("1.16.5", "1.16.5");
    }

    private void CreateSortOptions()
    {
        AddSort(ServerSortMode.Ping, Loc.T("Пинг"));
        AddSort(ServerSortMode.OnlinePlayers, Loc.T("Онлайн"));
        AddSort(ServerSortMode.Popularity, Loc.T("Популярность"));
        AddSort(ServerSortMode.Rating, Loc.T("Рейтинг"));
        AddSort(ServerSortMode.Newest, Loc.T("Новые"));
    }

    private void AddTag(string? id, string title)
    {
        Tags.Add(new ServerFilterTagViewModel(id, title, SelectTag));
    }

    private void AddVersion(string? version, string title)
    {
        Versions.Add(new ServerVersionFilterOptionViewModel(version, title, SelectVersion));
    }

    private void AddSort(ServerSortMode mode, string title)
    {
        SortOptions.Add(new ServerSortOptionViewModel(mode, title, SelectSort));
    }

    /// <summary>
    /// Marks only the chosen instance as selected, compared by reference. The generated setter runs
    /// the change hook only when the value differs. Re-picking the current tag therefore just
    /// closes the menu and raises no FilterChanged.
    /// </summary>
    private void SelectTag(ServerFilterTagViewModel selectedTag)
    {
        foreach (ServerFilterTagViewModel tag in Tags)
        {
            tag.IsSelected = ReferenceEquals(tag, selectedTag);
        }

        SelectedTag = selectedTag;
        IsTagMenuOpen = false;
    }

    private void SelectVersion(ServerVersionFilterOptionViewModel selectedVersion)
    {
        foreach (ServerVersionFilterOptionViewModel version in Versions)
        {
            version.IsSelected = ReferenceEquals(version, selectedVersion);
        }

        SelectedVersion = selectedVersion;
        IsVersionMenuOpen = false;
    }

    private void SelectSort(ServerSortOptionViewModel selectedSort)
    {
        foreach (ServerSortOptionViewModel sortOption in SortOptions)
        {
            sortOption.IsSelected = ReferenceEquals(sortOption, selectedSort);
        }

        SelectedSort = selectedSort;
        IsSortMenuOpen = false;
    }

    /// <summary>
    /// CurrentFilter is announced regardless of the flag, so bindings stay current during bulk
    /// updates.
    /// </summary>
    private void PublishFilterChanged()
    {
        OnPropertyChanged(nameof(CurrentFilter));

        if (!_canPublishChanges)
        {
            return;
        }

        FilterChanged?.Invoke(this, new ServerFilterChangedEventArgs(CurrentFilter));
    }

    partial void OnSelectedTagChanged(ServerFilterTagViewModel? value)
    {
        OnPropertyChanged(nameof(TagButtonText));
        PublishFilterChanged();
    }

    partial void OnSelectedVersionChanged(ServerVersionFilterOptionViewModel? value)
    {
        OnPropertyChanged(nameof(VersionButtonText));
        PublishFilterChanged();
    }

    partial void OnSelectedSortChanged(ServerSortOptionViewModel? value)
    {
        OnPropertyChanged(nameof(SortButtonText));
        PublishFilterChanged();
    }

    /// <summary>
    /// Opening any menu closes the other two, so at most one menu is open. Closing a menu touches
    /// nothing else.
    /// </summary>
    partial void OnIsTagMenuOpenChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IsVersionMenuOpen = false;
        IsSortMenuOpen = false;
    }

    partial void OnIsVersionMenuOpenChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IsTagMenuOpen = false;
        IsSortMenuOpen = false;
    }

    partial void OnIsSortMenuOpenChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        IsTagMenuOpen = false;
        IsVersionMenuOpen = false;
    }
}

public sealed record ServerFilterState(string? TagId, string? Version, ServerSortMode SortMode);

/// <summary>
/// A null filter is rejected at construction.
/// </summary>
public sealed class ServerFilterChangedEventArgs(ServerFilterState filter) : EventArgs
{
    public ServerFilterState Filter { get; } = filter
        ?? throw new ArgumentNullException(nameof(filter));
}
