/*
 * Builds the navigation tree and keeps its highlight and open state in step. The tree holds a
 * fixed main section and, when a pin service is given, a pinned section rebuilt from that
 * service's list. Clicking a main item navigates through the navigation service, and each
 * Navigated event it raises calls Select to move the highlight. Changing IsOpen pushes the
 * expanded flag into every section and item, and closing also closes the profile menu. The main
 * section is created first so the pinned section can be inserted right after it.
 */
namespace SyneNix.App.ViewModels.Components.Sidebar;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Profile;
using SyneNix.Presentation.Mvvm;

/// <summary>Корень навигации: профиль, секции и состояние открытия.</summary>
public partial class SidebarViewModel : ViewModelBase
{
    /// <summary>
    /// A fixed non-empty id, so HasDivider and ShowCompactDivider treat the pinned section like a
    /// user section rather than the main one.
    /// </summary>
    private static readonly Guid PinSectionId = new("6d1f5b0e-3c2a-4f53-9a0e-0f1e2d3c4b5a");

    private readonly ISidebarNavigationService _navigationService;
    private readonly SidebarPinService? _pins;
    /// <summary>
    /// Created once and reused. RebuildPins only refills its Items and adds it to or removes it
    /// from Sections.
    /// </summary>
    private readonly SidebarSectionViewModel _pinSection;

    public ObservableCollection<SidebarSectionViewModel> Sections { get; } = [];

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial string SelectedRoute { get; private set; } = "play";

    public SidebarViewModel(
        ProfileMenuViewModel profile,
        ISidebarNavigationService navigationService,
        SidebarPinService? pins = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(navigationService);

        Profile = profile;
        _navigationService = navigationService;
        // Each Navigated event from the service re-runs Select with its route.
        _navigationService.Navigated += (_, e) => Select(e.Route);
        CreateMainSection();

        // IsOpen is still false here, so the section starts compact. CanCollapse makes its header
        // show the item count.
        _pinSection = new SidebarSectionViewModel(PinSectionId, global::SyneNix.Core.Localization.Loc.T("Закреплено"), isSystem: true, isExpanded: IsOpen)
        {
            CanCollapse = true,
        };
        _pins = pins;
        if (_pins is not null)
        {
            // The rebuild is posted to the Avalonia UI thread, so the bound collections are
            // changed there whichever thread raises Changed.
            _pins.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(RebuildPins);
            _pins.LoadAsync();
            // Builds from whatever Pins holds now, and each later Changed event rebuilds again.
            RebuildPins();
        }

        SynchronizeExpandedState();
    }

    private void RebuildPins()
    {
        if (_pins is null)
        {
            return;
        }
        // Every item is recreated on each rebuild, so the first and last flags captured below
        // always match the current order.
        _pinSection.Items.Clear();
        var pinned = _pins.Pins;
        _pinSection.Count = pinned.Count;
        for (var i = 0; i < pinned.Count; i++)
        {
            var pin = pinned[i];
            // These flags gate the move commands. With three pins, index 0 can only move down (+1)
            // and index 2 can only move up (-1).
            var first = i == 0;
            var last = i == pinned.Count - 1;
            // The id and route are both "pin:{Kind}:{TargetId}". Opening goes through OpenPinAsync
            // and the pin service, not through the navigation service.
            _pinSection.Items.Add(new SidebarItemViewModel($"pin:{pin.Kind}:{pin.TargetId}",
                pin.Kind == SidebarPinKind.SettingsSection ? global::SyneNix.Core.Localization.Loc.Relocalize(pin.Title, "Настройки: {0}", true) : pin.Title,
                $"pin:{pin.Kind}:{pin.TargetId}",
                pin.Kind switch
                {
                    SidebarPinKind.Build => SidebarIconKind.Library,
                    SidebarPinKind.SettingsSection => SidebarIconKind.Settings,
                    SidebarPinKind.Mod => SidebarIconKind.Package,
                    _ => SidebarIconKind.Globe,
                },
                (_, token) => OpenPinAsync(pin, token))
            {
                IsExpanded = IsOpen,
                UnpinCommand = new AsyncRelayCommand(() => _pins.UnpinAsync(pin.Kind, pin.TargetId)),
                MoveUpCommand = new AsyncRelayCommand(() => _pins.MoveAsync(pin.Kind, pin.TargetId, -1), () => !first),
                MoveDownCommand = new AsyncRelayCommand(() => _pins.MoveAsync(pin.Kind, pin.TargetId, 1), () => !last),
            });
        }
        // The section is visible only while it has items. Math.Min(1, Sections.Count) places it
        // after the main section, or at index 0 if Sections is empty.
        _pinSection.IsExpanded = IsOpen;
        var visible = Sections.Contains(_pinSection);
        if (_pinSection.Items.Count > 0 && !visible)
        {
            // Сразу после секции «Главное».
            Sections.Insert(Math.Min(1, Sections.Count), _pinSection);
        }
        else if (_pinSection.Items.Count == 0 && visible)
        {
            Sections.Remove(_pinSection);
        }
    }

    private async Task OpenPinAsync(SidebarPin pin, CancellationToken cancellationToken)
    {
        // With no pin service, or when opening reports false, the sidebar stays open.
        if (_pins is null || !await _pins.OpenAsync(pin, cancellationToken))
        {
            return;
        }
        IsOpen = false;
    }

    public ProfileMenuViewModel Profile { get; }

    /// <summary>
    /// Handlers attach directly to the service's event, so they fire alongside the internal Select
    /// subscription.
    /// </summary>
    public event EventHandler<SidebarNavigatedEventArgs>? Navigated
    {
        add => _navigationService.Navigated += value;
        remove => _navigationService.Navigated -= value;
    }

    public bool IsCompact => !IsOpen;

    public void RegisterRoute(string route, IReadOnlyList<string> breadcrumbs, Func<CancellationToken, Task> handler)
        => _navigationService.Register(route, breadcrumbs, handler);

    public Task<bool> NavigateAsync(string route, CancellationToken cancellationToken = default)
        => _navigationService.NavigateAsync(route, cancellationToken);

    private void CreateMainSection()
    {
        // Guid.Empty marks this as the main section, which has no divider.
        var section = new SidebarSectionViewModel(Guid.Empty, global::SyneNix.Core.Localization.Loc.T("Главное"), isSystem: true, isExpanded: IsOpen);
        section.Items.Add(CreateItem("play", global::SyneNix.Core.Localization.Loc.T("Играть"), "play", SidebarIconKind.Play));
        section.Items.Add(CreateItem("builds", global::SyneNix.Core.Localization.Loc.T("Библиотека"), "builds", SidebarIconKind.Library));
        section.Items.Add(CreateItem("servers", global::SyneNix.Core.Localization.Loc.T("Серверы"), "servers", SidebarIconKind.Globe));
        section.Items.Add(CreateItem("friends", global::SyneNix.Core.Localization.Loc.T("Друзья"), "friends", SidebarIconKind.Friends));
        Sections.Add(section);
        // Начальную выделенку ставим сразу: элемент ещё не подключён к навигации и Select вызывать нельзя.
        section.Items[0].IsSelected = true;
    }

    /// <summary>
    /// Every main item uses OpenItemAsync as its callback and starts with the current IsOpen as its
    /// expanded state.
    /// </summary>
    private SidebarItemViewModel CreateItem(string id, string title, string route, SidebarIconKind iconKind)
        => new(id, title, route, iconKind, OpenItemAsync) { IsExpanded = IsOpen };

    private async Task OpenItemAsync(SidebarItemViewModel selectedItem, CancellationToken cancellationToken)
    {
        if (!await _navigationService.NavigateAsync(selectedItem.Route, cancellationToken))
        {
            // Маршрут не зарегистрирован или запуск сфейлился: сайдбар не закрываем.
            return;
        }
        IsOpen = false;
    }

    private void Select(string route)
    {
        // Выделенка держится на корневом маршруте пункта меню.
        var canonical = SectionGroups.MenuRouteOf(route);
        // Selection is exclusive: every item across all sections is cleared unless its route
        // equals the canonical route, compared ordinally, so case must match.
        foreach (var item in Sections.SelectMany(section => section.Items))
        {
            item.IsSelected = string.Equals(item.Route, canonical, StringComparison.Ordinal);
        }
        // Stores the full route, not the canonical menu root used for highlighting.
        SelectedRoute = route;
    }

    private void SynchronizeExpandedState()
    {
        foreach (var section in Sections)
        {
            // Sections and items both get the flag, so the whole tree switches between compact and
            // expanded together.
            section.IsExpanded = IsOpen;
            foreach (var item in section.Items)
            {
                item.IsExpanded = IsOpen;
            }
        }
    }

    [RelayCommand]
    private void Open() => IsOpen = true;

    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    [RelayCommand]
    private void Close() => IsOpen = false;

    partial void OnIsOpenChanged(bool value)
    {
        // IsCompact is derived from IsOpen, so its change notification is raised here by hand.
        OnPropertyChanged(nameof(IsCompact));
        SynchronizeExpandedState();
        if (!value)
        {
            // Свернули сайдбар: меню профиля закрываем вместе с ним.
            Profile.IsMenuOpen = false;
        }
    }
}
