/*
 * Contract for reading and changing the player's skin and cape. Every call except GetCatalogAsync
 * returns an AppearanceResult. A skin can come from raw PNG bytes plus a model string, a catalog
 * content key, or a Minecraft account name.
 */
namespace SyneNix.Core.Services.Appearance;

public interface IPlayerAppearanceService
{
    Task<AppearanceResult> GetAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<AppearanceCatalogItem>> GetCatalogAsync(CancellationToken cancellationToken);

    Task<AppearanceResult> SetSkinFromFileAsync(byte[] png, string model, CancellationToken cancellationToken);

    Task<AppearanceResult> SetSkinFromCatalogAsync(string contentKey, CancellationToken cancellationToken);

    Task<AppearanceResult> SetSkinFromMinecraftAccountAsync(string minecraftName, CancellationToken cancellationToken);

    Task<AppearanceResult> ResetSkinAsync(CancellationToken cancellationToken);

    Task<AppearanceResult> SetCapeAsync(string contentKey, CancellationToken cancellationToken);

    Task<AppearanceResult> RemoveCapeAsync(CancellationToken cancellationToken);
}
