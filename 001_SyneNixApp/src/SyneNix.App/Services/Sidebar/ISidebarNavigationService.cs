using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.Sidebar;

/// <summary>
/// Registers sidebar routes together with their breadcrumbs and navigation handlers,
/// and navigates by route.
/// </summary>
public interface ISidebarNavigationService
{
    event EventHandler<SidebarNavigatedEventArgs>? Navigated;

    /// <summary>
    /// The handler takes a CancellationToken, so registered navigation can be cancelled
    /// cooperatively.
    /// </summary>
    void Register(
        string route,
        IReadOnlyList<string> breadcrumbs,
        Func<CancellationToken, Task> handler);

    /// <summary>
    /// Returns a bool result; callers should check it rather than assume navigation happened.
    /// </summary>
    Task<bool> NavigateAsync(string route, CancellationToken cancellationToken = default);
}
