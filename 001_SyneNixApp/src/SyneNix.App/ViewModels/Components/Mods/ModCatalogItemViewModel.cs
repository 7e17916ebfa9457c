/*
 * Wraps one catalog entry as a mod card, built either from a search result or from a mod group.
 * Each constructor copies the source fields into read-only properties, composes the card texts
 * through the base SetData, wires the action button through SetActions, and then either starts an
 * icon load or clears the icon.
 */
#nullable enable

using System.Globalization;
using System.Linq;
using SyneNix.App.Services.Images;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;

namespace SyneNix.App.ViewModels.Components.Mods;

public sealed class ModCatalogItemViewModel : ModCardViewModel
{
    private readonly double? _rating;
    public string MinecraftVersion { get; } = string.Empty;
    public string Loader { get; } = string.Empty;
    public IReadOnlyList<string> Categories { get; } = Array.Empty<string>();

    public ModCatalogItemViewModel(ModSearchResult result, IImageLoaderService imageLoader, Func<CancellationToken, Task>? actionHandler = null, string actionText = "Установить")
        : base(imageLoader)
    {
        ArgumentNullException.ThrowIfNull(result);
        Result = result;
        // The source prefix keeps ids from different sources apart when their raw ids match; group
        // cards use a "group:" prefix instead.
        Id = $"{result.Source}:{result.Id}";
        MinecraftVersion = result.MinecraftVersion;
        Loader = result.Loader;
        Categories = result.Categories ?? Array.Empty<string>();
        Downloads = result.Downloads;
        _rating = result.Rating;
        IsVerifiedSource = result.IsVerifiedSource;
        ProjectUrl = Uri.TryCreate(result.ProjectUrl, UriKind.Absolute, out var projectUri) ? projectUri : null;
        // Blank parts are dropped before joining, so a result with no loader gets a subtitle of
        // only source and version, with no empty separator.
        SetData(result.Name, string.Join(" · ", new[] { result.Source.ToString(), result.Loader, result.MinecraftVersion }.Where(value => !string.IsNullOrWhiteSpace(value))), result.Summary,
            FormatDownloads(result.Downloads), result.Rating?.ToString("0.0", CultureInfo.CurrentCulture), actionText);
        SetActions(actionHandler);
        // The load is started without being awaited, so the constructor returns before the image
        // arrives.
        if (Uri.TryCreate(result.IconUrl, UriKind.Absolute, out var iconUri)) _ = LoadIconAsync(iconUri);
        else IconImage.Clear();
    }

    public ModCatalogItemViewModel(ModGroup group, IImageLoaderService imageLoader, Func<CancellationToken, Task>? actionHandler = null) : base(imageLoader)
    {
        ArgumentNullException.ThrowIfNull(group);
        Id = $"group:{group.Id:D}";
        Group = group;
        MinecraftVersion = group.MinecraftVersion;
        Loader = group.Loader;
        Categories = Array.Empty<string>();
        // For a group, Downloads holds the number of entries, not a download figure.
        Downloads = group.Entries.Count;
        _rating = null;
        IsVerifiedSource = true;
        SetData(group.Name, group.Loader + " · " + group.MinecraftVersion, group.Description, FormatEntries(group.Entries.Count), null, Loc.T("Открыть"));
        SetActions(actionHandler);
        IconImage.Clear();
    }

    public string Id { get; }
    public ModGroup? Group { get; }
    public ModSearchResult? Result { get; }
    public long Downloads { get; }
    public double? RatingValue => _rating;
    public bool IsVerifiedSource { get; }
    public Uri? ProjectUrl { get; }

    public void ChangeAction(string text, Func<CancellationToken, Task> handler)
    {
        ActionText = text;
        SetActions(handler);
    }

    /// <summary>
    /// Scales by size with at most one decimal: 1,500,000 gives 1.5 млн, 2,345 gives 2.3 тыс., and
    /// 999 gives 999.
    /// </summary>
    private static string FormatDownloads(long downloads) => downloads >= 1000000 ? Loc.F("{0:0.#} млн", downloads / 1_000_000d) : downloads >= 1000 ? Loc.F("{0:0.#} тыс.", downloads / 1000d) : downloads.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Picks the Russian plural: a remainder of 1 other than 11 gives the first form (1, 21), 2–4
    /// outside 12–14 gives the second (3, 22), and everything else gives the third (5, 11, 12).
    /// </summary>
    private static string FormatEntries(int count) => $"{count} {(count % 10 == 1 && count % 100 != 11 ? Loc.T("проект") : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14 ? Loc.T("проекта") : Loc.T("проектов"))}";
}
