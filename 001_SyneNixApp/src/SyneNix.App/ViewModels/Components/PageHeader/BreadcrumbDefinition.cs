/*
 * Immutable breadcrumb entry: a title and an optional open action.
 */
namespace SyneNix.App.ViewModels.Components.PageHeader;

public sealed record BreadcrumbDefinition(
    string Title,
    Func<CancellationToken, Task>? OpenAction = null);
