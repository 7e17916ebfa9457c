namespace SyneNix.Core.Models.Appearance;

/// <summary>The player's skin and cape as the FT Content API reports them
/// (<c>SkinSource</c>: "catalog", "custom" or none; <c>SkinModel</c>: "classic" or "slim").</summary>
public sealed record PlayerAppearance(
    string? SkinSource,
    string? SkinModel,
    string? SkinUrl,
    string? SkinContentKey,
    string? CapeUrl,
    string? CapeContentKey);
