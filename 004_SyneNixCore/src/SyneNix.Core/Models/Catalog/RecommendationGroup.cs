/*
 * Immutable group of CatalogItem entries under a title and description shown together as one
 * recommendation.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Catalog;

public sealed record RecommendationGroup(
    string Title,
    string Description,
    IReadOnlyList<CatalogItem> Items);
