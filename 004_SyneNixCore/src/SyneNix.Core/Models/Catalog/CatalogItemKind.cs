/*
 * Kinds of catalog entries, used as an optional search filter; Server is the default value.
 */
namespace SyneNix.Core.Models.Catalog;

public enum CatalogItemKind
{
    Server,
    Modpack,
    Customization,
    News,
    Utility,
}
