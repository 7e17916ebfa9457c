/*
 * Keeps a table of sidebar routes, each with a trimmed breadcrumb path and an async handler.
 * Register fills the table; NavigateAsync looks up a route, starts its handler and raises
 * Navigated with the stored path. A route must be registered before navigating to it; an unknown
 * route returns false instead of throwing.
 */
using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Sidebar;

/// <summary>Сервис маршрутов боковой панели.</summary>
public sealed class SidebarNavigationService : ISidebarNavigationService
{
    /// <summary>
    /// Keys ignore case, so "Mods" and "mods" are one route, and registering the second throws.
    /// </summary>
    private readonly Dictionary<string, RouteRegistration> _routes = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Событие смены экрана с полной цепочкой заголовков.</summary>
    public event EventHandler<SidebarNavigatedEventArgs>? Navigated;

    /// <summary>Описывает страницу и назначает обработчик вызова.</summary>
    public void Register(
        string route,
        IReadOnlyList<string> breadcrumbs,
        Func<CancellationToken, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        ArgumentNullException.ThrowIfNull(breadcrumbs);
        ArgumentNullException.ThrowIfNull(handler);

        // Blank titles are dropped and the rest trimmed: [" Library ", "", "Mods"] becomes
        // ["Library", "Mods"].
        string[] path = breadcrumbs.Where(title => !string.IsNullOrWhiteSpace(title))
            .Select(title => title.Trim()).ToArray();
        if (path.Length == 0)
            throw new ArgumentException(Loc.T("Маршрут должен содержать хотя бы одну хлебную крошку."), nameof(breadcrumbs));

        if (!_routes.TryAdd(route, new RouteRegistration(path, handler)))
            throw new InvalidOperationException(Loc.F("Маршрут боковой панели '{0}' уже зарегистрирован.", route));
    }

    /// <summary>Выполняет обработчик выбранного маршрута.</summary>
    public async Task<bool> NavigateAsync(
        string route,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        if (!_routes.TryGetValue(route, out RouteRegistration? registration)) return false;

        cancellationToken.ThrowIfCancellationRequested();
        Task opening = registration.Handler(cancellationToken);
        if (opening.IsFaulted || opening.IsCanceled)
        {
            // Уже упавшее или отмененное открытие бросает исключение до
            // публикации события, чтобы меню не показывало выбор для
            // неоткрытого экрана.
            await opening;
        }

        // The event fires after the handler starts but before it finishes, so a fault raised later
        // surfaces from the await below, after subscribers already saw the route.
        Navigated?.Invoke(this, new SidebarNavigatedEventArgs(route, registration.Breadcrumbs));
        await opening;
        return true;
    }

    private sealed record RouteRegistration(
        IReadOnlyList<string> Breadcrumbs,
        Func<CancellationToken, Task> Handler);
}
