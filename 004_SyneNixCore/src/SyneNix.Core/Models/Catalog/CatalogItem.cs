/*
 * Immutable value record describing one catalog entry of a given kind, with display text, rating
 * and tags.
 */
namespace SyneNix.Core.Models.Catalog;

public sealed record CatalogItem(
    string Id,
    CatalogItemKind Kind,
    string Title,
    string Subtitle,
    string Description,
    string Category,
    string ImagePath,
    double Rating,
    int Online,
    bool Recommended,
    IReadOnlyList<string> Tags);
