using System.Text.Json;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Settings;

public sealed class JsonSettingsService : ISettingsService
{
    private readonly AppPaths _paths;
    private volatile Snapshot? _cached;

    public JsonSettingsService(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken)
    {
        // HTTP clients load settings on every request: the file is read again only
        // when its write time changes (a save here or an edit from outside).
        var stamp = File.GetLastWriteTimeUtc(_paths.SettingsFile);
        var cached = _cached;
        if (cached is not null && cached.Stamp == stamp)
            return cached.Settings;

        LauncherSettings settings;
        try
        {
            settings = await JsonFileStore.LockedAsync(_paths.SettingsFile, ReadOrSetAsideAsync, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable right now (locked, no access): start with defaults, retry on the next load.
            return new LauncherSettings();
        }

        _cached = new Snapshot(settings, stamp);
        return settings;

        async Task<LauncherSettings> ReadOrSetAsideAsync()
        {
            try
            {
                return await JsonFileStore.ReadAsync<LauncherSettings>(_paths.SettingsFile, cancellationToken)
                    ?? new LauncherSettings();
            }
            catch (JsonException)
            {
                // A corrupt file is kept beside for the user instead of being overwritten by the next save.
                File.Move(_paths.SettingsFile, $"{_paths.SettingsFile}.bad-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}", true);
                return new LauncherSettings();
            }
        }
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        await JsonFileStore.WritePreservingUnknownAsync(_paths.SettingsFile, settings, cancellationToken);
        _cached = new Snapshot(settings, File.GetLastWriteTimeUtc(_paths.SettingsFile));
    }

    private sealed record Snapshot(LauncherSettings Settings, DateTime Stamp);
}
