using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.Services.Catalog;

/// <summary>
/// Сервер для страницы на маршруте "server".
/// </summary>
public sealed class ServerPageRequest
{
    /// <summary>
    /// Navigation route key for the server page.
    /// </summary>
    public const string Route = "server";

    public ServerCatalogItemViewModel? Server { get; private set; }

    /// <summary>
    /// Server stays null until Set is called. Each call replaces it.
    /// </summary>
    public void Set(ServerCatalogItemViewModel server)
    {
        Server = server;
    }
}
