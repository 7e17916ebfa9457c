namespace SyneNix.Core.Services.Appearance;

/// <summary>A skin or cape of the CalbeTia catalogue (<c>Slot</c>: "skin" or "cape");
/// <c>IsAvailable</c> is false when one of its files has no download address.</summary>
public sealed record AppearanceCatalogItem(
    string ContentKey,
    string DisplayName,
    string Slot,
    string? SkinModel,
    string? PreviewUrl,
    bool IsAvailable);
