using System.ComponentModel;

namespace SyneNix.App.Services.PageHeader;

/// <summary>
/// A page that supplies its own breadcrumb segment implements this and raises
/// property change notifications when the title changes.
/// </summary>
public interface IBreadcrumbTitle : INotifyPropertyChanged
{
    /// <summary>
    /// Nullable, so consumers must handle a page with no title yet.
    /// </summary>
    string? BreadcrumbTitle { get; }
}
