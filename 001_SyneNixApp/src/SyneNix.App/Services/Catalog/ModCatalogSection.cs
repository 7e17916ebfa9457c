/*
 * Names the three sections a mod catalog can show.
 */
namespace SyneNix.App.Services.Catalog;

public enum ModCatalogSection
{
    PopularMods,
    PopularModpacks,
    MyModpacks
}
