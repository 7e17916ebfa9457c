/*
 * Names the three sections a server catalog can show.
 */
namespace SyneNix.App.Services.Catalog;

public enum ServerCatalogSection
{
    Favorites,
    Popular,
    CalbeTia
}
