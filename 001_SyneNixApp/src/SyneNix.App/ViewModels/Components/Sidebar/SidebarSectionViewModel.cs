namespace SyneNix.App.ViewModels.Components.Sidebar;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

/// <summary>Секция навигации. Id <see cref="Guid.Empty"/> зарезервирован под неудаляемую секцию «Главное».</summary>
public sealed partial class SidebarSectionViewModel : ViewModelBase
{
    public ObservableCollection<SidebarItemViewModel> Items { get; } = new();

    [ObservableProperty]
    public partial string Title { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>Показать тонкий разделитель в свёрнутом сайдбаре: true только у пользовательских секций, у «Главное» нет.</summary>
    public bool ShowCompactDivider => !IsExpanded && Id != Guid.Empty;

    /// <summary>True у секции, которую пользователь может свернуть.</summary>
    public bool CanCollapse { get; init; }

    /// <summary>Свёрнута ли секция.</summary>
    [ObservableProperty]
    public partial bool IsCollapsed { get; set; }

    /// <summary>Число пунктов для заголовка.</summary>
    [ObservableProperty]
    public partial int Count { get; set; }

    /// <summary>Разделитель есть у всех секций, кроме «Главное».</summary>
    public bool HasDivider => Id != Guid.Empty;

    /// <summary>Пункты видны, пока секция не свёрнута.</summary>
    public bool ShowItems => !IsCollapsed;

    /// <summary>Заголовок; у сворачиваемой секции с числом пунктов.</summary>
    public string HeaderText => CanCollapse ? $"{Title} · {Count}" : Title;

    /// <summary>Глиф кнопки сворачивания.</summary>
    public string CollapseGlyph => IsCollapsed ? "▸" : "▾";

    [RelayCommand]
    private void ToggleCollapsed() => IsCollapsed = !IsCollapsed;

    /// <summary>
    /// ShowCompactDivider is computed and has no notification of its own. Without this raise, the
    /// divider would not refresh when the sidebar opens or closes.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowCompactDivider));

    /// <summary>
    /// Both values derive from IsCollapsed, so they are raised here. Otherwise the items and glyph
    /// would keep their old state.
    /// </summary>
    partial void OnIsCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowItems));
        OnPropertyChanged(nameof(CollapseGlyph));
    }

    /// <summary>
    /// The header embeds Count, e.g. "PINNED · 3", so it is raised whenever Count changes.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(HeaderText));

    public Guid Id { get; }

    public bool IsSystem { get; }

    public bool CanManage => !IsSystem;

    public SidebarSectionViewModel(Guid id, string title, bool isSystem, bool isExpanded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Guid.Empty marks the main section. For it, HasDivider and ShowCompactDivider are always
        // false.
        Id = id;
        // Источник в верхнем регистре, капса в разметке нет: AutomationProperties.Name
        // у скринридера не зависит от текстовых трансформаций.
        Title = title.ToUpperInvariant();
        IsSystem = isSystem;
        IsExpanded = isExpanded;
    }
}
