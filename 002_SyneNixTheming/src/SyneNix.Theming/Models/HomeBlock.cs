/*
 * Defines the home-screen block ids, the default layout, and Normalize, which turns any stored
 * block list into a layout holding each catalog block once. AppearanceProfile uses Normalize both
 * in GetHome and when repairing a profile. Position gives a block's index for sorting.
 */
using System.Linq;

namespace SyneNix.Theming.Models;

public sealed record HomeBlock(string Block, string Size = "M", bool Visible = true);

public static class HomeBlocks
{
    public const string Hero = "hero";
    public const string Recent = "recent";
    public const string Friends = "friends";
    public const string QuickActions = "quickActions";
    public const string Stats = "stats";
    public const string Downloads = "downloads";
    public const string Favorites = "favorites";

    public const int MaxVisible = 8;

    public static IReadOnlyList<string> Catalog { get; } =
        [Hero, Recent, Friends, Favorites, Downloads, QuickActions, Stats];

    public static IReadOnlyList<string> Sizes { get; } = ["S", "M", "L"];

    public static IReadOnlyList<HomeBlock> Default { get; } =
    [
        new(Hero, "M", true),
        new(Recent, "L", true),
        new(Friends, "M", true),
        new(Favorites, "M", false),
        new(Downloads, "M", false),
        new(QuickActions, "M", false),
        new(Stats, "M", false),
    ];

    public static bool IsSide(string block) =>
        block is Friends or QuickActions or Stats or Downloads or Favorites;

    public static bool HasSize(string block) => block is Hero or Recent;

    /// <summary>
    /// Missing blocks are appended hidden, duplicates and unknown ids dropped.
    /// </summary>
    public static IReadOnlyList<HomeBlock> Normalize(IEnumerable<HomeBlock>? blocks)
    {
        List<HomeBlock> result = [];
        // Input order is kept and the first entry for an id wins. Null entries, unknown ids and
        // later duplicates are skipped.
        foreach (HomeBlock block in blocks ?? [])
        {
            string? id = block?.Block;
            if (id is null || !Catalog.Contains(id, StringComparer.Ordinal)
                || result.Any(other => other.Block == id))
            {
                continue;
            }
            string size = Sizes.Contains(block!.Size, StringComparer.Ordinal) ? block.Size : "M";
            // The hero block is always visible. Any other block is visible only if it asks to be
            // and fewer than MaxVisible blocks before it are visible.
            bool visible = id == Hero
                           || (block.Visible && result.Count(other => other.Visible) < MaxVisible);
            result.Add(block with { Size = size, Visible = visible });
        }
        // Catalog blocks missing from the input are appended in Default order, hidden unless they
        // are the hero. For example, [recent L, hero S] yields recent, hero, then five hidden
        // blocks. With null input every block comes from this loop with its default visibility, so
        // the result equals Default.
        foreach (HomeBlock missing in Default.Where(block => result.All(other => other.Block != block.Block)))
        {
            result.Add(missing with { Visible = missing.Block == Hero ? missing.Visible : blocks is null && missing.Visible });
        }
        return result;
    }

    /// <summary>
    /// Compares element by element with record equality, so order, size and visibility must all
    /// match.
    /// </summary>
    public static bool IsDefault(IReadOnlyList<HomeBlock> blocks) => blocks.SequenceEqual(Default);

    /// <summary>Place of a block in the layout; a block the layout lacks sorts last.</summary>
    public static int Position(IReadOnlyList<HomeBlock> layout, string block)
    {
        for (int index = 0; index < layout.Count; index++)
        {
            if (layout[index].Block == block)
            {
                return index;
            }
        }

        // int.MaxValue as the index of an absent block makes it sort after every present one.
        return int.MaxValue;
    }
}
