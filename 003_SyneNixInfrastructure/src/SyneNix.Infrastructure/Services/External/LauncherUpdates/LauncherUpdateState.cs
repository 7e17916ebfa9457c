/*
 * Keeps a JSON record of update decisions: the highest installed version per channel, the last
 * manifest publish time per channel, and one skipped version. LauncherUpdateStateStore loads this
 * record, falling back to an empty state when the file is missing or damaged. Changes are applied
 * as a load, modify and write sequence inside a JsonFileStore lock.
 */
using System.Linq;
using System.Text.Json;
using SyneNix.Core.Updates;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

public sealed class LauncherUpdateState
{
    /// <summary>
    /// Keys are compared ordinally, so channel names are case-sensitive.
    /// </summary>
    public Dictionary<string, string> HighestInstalled { get; init; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, DateTimeOffset> LastManifestPublishedAtUtc { get; init; } =
        new(StringComparer.Ordinal);

    public string? SkippedVersion { get; set; }

    /// <summary>
    /// Returns the highest of current and every parseable installed version across all channels;
    /// unparseable entries are ignored. For example, current 1.2.0 with entries 1.3.0 and "x" gives
    /// 1.3.0.
    /// </summary>
    public LauncherSemVer Floor(LauncherSemVer current) => HighestInstalled.Values
        .Select(value => LauncherSemVer.TryParse(value, out var version) ? version : (LauncherSemVer?)null)
        .Where(version => version.HasValue)
        .Aggregate(current, (floor, version) => LauncherSemVer.Max(floor, version!.Value));
}

public sealed class LauncherUpdateStateStore
{
    private readonly string _path;

    public LauncherUpdateStateStore(string filePath)
    {
        _path = filePath;
    }

    public LauncherUpdateStateStore(AppPaths paths)
        : this(Path.Combine(paths.Root, "launcher-update-state.json"))
    {
    }

    public async Task<LauncherUpdateState> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A damaged memory of versions cannot make an update path unusable.
            return await JsonFileStore.ReadAsync<LauncherUpdateState>(_path, cancellationToken)
                ?? new LauncherUpdateState();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new LauncherUpdateState();
        }
    }

    /// <summary>
    /// The change runs inside the lock between reading and writing, so two updates through this
    /// lock cannot overwrite each other. Because loading swallows errors, a damaged file is
    /// replaced by a fresh state plus the change.
    /// </summary>
    public Task UpdateAsync(Action<LauncherUpdateState> change, CancellationToken cancellationToken)
        => JsonFileStore.LockedAsync(_path, async () =>
        {

        var state = await LoadAsync(cancellationToken);
        change(state);
        await JsonFileStore.WriteAsync(_path, state, cancellationToken);
        }, cancellationToken);
}
