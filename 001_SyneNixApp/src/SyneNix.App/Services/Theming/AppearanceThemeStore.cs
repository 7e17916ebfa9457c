/*
 * Saves and loads theme documents, named by id, in an appearance/themes folder under the data
 * root. It does nothing when there are no paths or when ThemeFiles rejects the id. A save writes a
 * uniquely named temp file and moves it over the target. A load skips files above the profile size
 * limit and treats IO failures as absent.
 */
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Theming.Models;

namespace SyneNix.App.Services.Theming;

/// <summary>Validated import/export of portable theme documents below the launcher data root.</summary>
public sealed class AppearanceThemeStore(AppPaths? paths = null)
{
    private string? Folder => paths is null ? null : Path.Combine(paths.Root, "appearance", "themes");

    public async Task SaveAsync(ThemeFile theme, CancellationToken cancellationToken = default)
    {
        var folder = Folder;
        if (folder is null || !ThemeFiles.IsValidId(theme.Id)) return;
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, theme.Id + ".json");
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, ThemeFiles.Export(theme), cancellationToken);
            // A partial write stays in the temp file, never under the theme's name. The finally
            // block deletes the temp file if the write or the move failed.
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public async Task<ThemeFile?> LoadAsync(string id, Func<string, IReadOnlyDictionary<string, RgbColor>> basePalette, CancellationToken cancellationToken = default)
    {
        var folder = Folder;
        if (folder is null || !ThemeFiles.IsValidId(id)) return null;
        var file = Path.Combine(folder, id + ".json");
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > AppearanceProfileStore.MaxFileBytes) return null;
            // The file name overrides any id stored inside the document.
            return ThemeFiles.Parse(await File.ReadAllBytesAsync(file, cancellationToken), basePalette).Theme is { } loaded ? loaded with { Id = id } : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
