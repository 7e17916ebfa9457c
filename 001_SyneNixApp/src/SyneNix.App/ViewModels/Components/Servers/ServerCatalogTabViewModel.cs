/*
 * Specializes the paged tab for catalog server cards, identifying each item by Id and paging by
 * CatalogPaging.PageSize.
 */
using SyneNix.App.Core.Paging;
using SyneNix.App.ViewModels.Components.Common;

namespace SyneNix.App.ViewModels.Components.Servers;

public sealed class ServerCatalogTabViewModel(
    string id,
    string title,
    IPagedTabSource<ServerCatalogItemViewModel> source)
    : PagedTabViewModel<ServerCatalogItemViewModel>(id, title, source, item => item.Id, CatalogPaging.PageSize);
