/*
 * Persists the appearance profile as JSON under the data root, and does nothing on disk when no
 * paths are given. Loading migrates the legacy launcher settings and saves the result whenever the
 * file is missing, larger than 64 KiB, or yields no profile. Saves are serialized through a
 * single-permit semaphore.
 */
using SyneNix.Core.Models.Settings;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Theming.Models;

namespace SyneNix.App.Services.Theming;

/// <summary>Durable editable profile written beside existing settings/users/auth.</summary>
public sealed class AppearanceProfileStore(AppPaths? paths = null)
{
    public const long MaxFileBytes = 65_536;
    public string? FilePath => paths is null ? null : Path.Combine(paths.Root, "appearance", "profile.json");

    /// <summary>Reads the profile, writing only the new file after an existing legacy settings document.</summary>
    public async Task<AppearanceProfile> LoadAsync(LauncherSettings legacy, CancellationToken cancellationToken = default)
    {
        var file = FilePath;
        // A file over MaxFileBytes is not parsed and is treated like a missing file.
        var profile = file is not null && new FileInfo(file) is { Exists: true, Length: <= MaxFileBytes }
            ? (await JsonFileStore.ReadAsync<AppearanceProfile>(file, cancellationToken))?.Normalize()
            : null;
        if (profile is not null) return profile;
        profile = Migrate(legacy);
        await SaveAsync(profile, cancellationToken);
        return profile;
    }

    public static AppearanceProfile Migrate(LauncherSettings legacy) => new AppearanceProfile
    {
        Theme = BuiltinThemes.FromLegacy(legacy.Theme).Id,
        Accent = AppearanceProfile.NormalizeAccent(ThemeService.ParseAccent(legacy.AccentColor))
    }.Normalize();

    public async Task SaveAsync(AppearanceProfile profile, CancellationToken cancellationToken = default)
    {
        var file = FilePath;
        if (file is null) return;
        await _gate.WaitAsync(cancellationToken);
        try { await JsonFileStore.WriteAsync(file, profile.Normalize(), cancellationToken); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        finally { _gate.Release(); }
    }

    private readonly SemaphoreSlim _gate = new(1, 1);
}
