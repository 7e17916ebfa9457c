using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Core.Paging;
using SyneNix.App.ViewModels.Components.Common;

namespace SyneNix.App.ViewModels.Components.Mods;

/// <summary>
/// Вкладка каталога модов, ресурспаков или подборок с постраничной загрузкой.
/// </summary>
public sealed partial class ModCatalogTabViewModel
    : PagedTabViewModel<ModCatalogItemViewModel>
{
    /// <summary>
    /// Создаёт вкладку каталога с постраничной загрузкой из указанного источника.
    /// </summary>
    public ModCatalogTabViewModel(string id, string title, IPagedTabSource<ModCatalogItemViewModel> source)
        : base(id, title, source, item => item.Id, CatalogPaging.PageSize)
    {
    }

    [ObservableProperty]
    public partial string? SourceNotice { get; set; }

    /// <summary>
    /// Both null and an empty string count as having no notice.
    /// </summary>
    public bool HasSourceNotice => !string.IsNullOrEmpty(SourceNotice);

    /// <summary>
    /// Можно ли скрыть уведомление источника.
    /// </summary>
    [ObservableProperty]
    public partial bool CanDismissSourceNotice { get; set; }

    /// <summary>
    /// Команда скрытия уведомления источника; задаётся извне.
    /// </summary>
    public IAsyncRelayCommand? DismissSourceNoticeCommand { get; set; }

    /// <summary>
    /// HasSourceNotice is computed and raises no notification of its own, so bindings to it only
    /// refresh when this handler forwards the change from SourceNotice.
    /// </summary>
    partial void OnSourceNoticeChanged(string? value)
        => OnPropertyChanged(nameof(HasSourceNotice));
}
