namespace SyneNix.App.Services.Sidebar;

// Пункты сворачиваемых групп левого меню. Каждая группа — один пункт меню:
// иконка и стрелка в шапке, пункты-подразделы строчками под ним. Выбор
// подраздела обязан подсвечивать пункт меню, поэтому карта «маршрут — пункт
// меню» живет рядом с составом групп, а не у представлений.
public static class SectionGroups {
    /// <summary>
    /// The first tab in each group doubles as its menu item, so "mods" highlights "builds";
    /// reordering changes the highlight.
    /// </summary>
    private static readonly IReadOnlyList<Tab> Servers =
    [
        new("servers", "Каталог"),
        new("local-servers", "Свой сервер"),
    ];

    /// <summary>
    /// TabsOf checks Library before Servers, so a route listed in both resolves to Library.
    /// </summary>
    private static readonly IReadOnlyList<Tab> Library =
    [
        new("builds", "Сборки"),
        new("mods", "Моды"),
    ];

    // Пункты карточки группы; пусто, когда группы нет.
    public static IReadOnlyList<Tab> TabsOf(string route) =>
        Library.Any(tab => tab.Route == route) ? Library
        : Servers.Any(tab => tab.Route == route) ? Servers
        : Array.Empty<Tab>();

    // Пункт меню для маршрута наследует его группа: выбор подраздела
    // подсвечивает первый пункт группы.
    public static string MenuRouteOf(string route) =>
        TabsOf(route) is { Count: > 0 } tabs ? tabs[0].Route : route;

    public sealed record Tab(string Route, string Title);
}
