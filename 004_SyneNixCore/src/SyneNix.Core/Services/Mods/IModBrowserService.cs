using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;

namespace SyneNix.Core.Services.Mods;

public interface IModBrowserService
{
    /// <summary>
    /// SearchWithNoticesAsync wraps this call by default. An implementation that provides only this
    /// method still reports no notices and CurseForgeNotConnected as false, and errors thrown here
    /// pass through unchanged.
    /// </summary>
    Task<IReadOnlyList<ModSearchResult>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Search plus per-source notices. Implementations that cannot report notices fall back to none.
    /// </summary>
    public async Task<ModSearchOutcome> SearchWithNoticesAsync(ModSearchRequest request, CancellationToken cancellationToken)
        => new(await SearchAsync(request, cancellationToken), Array.Empty<string>());
    Task<ModpackImportResult> ImportModpackAsync(string filePath, CancellationToken cancellationToken);
    Task<string> ExportGroupAsync(ModGroup group, string targetDirectory, CancellationToken cancellationToken);
    Task<string> CreateShareCodeAsync(ModGroup group, CancellationToken cancellationToken);
}

/// <summary>Search results plus per-source notices (e.g. CurseForge not connected, search failed).</summary>
public sealed record ModSearchOutcome(
    IReadOnlyList<ModSearchResult> Results,
    IReadOnlyList<string> Notices,
    bool CurseForgeNotConnected = false);
