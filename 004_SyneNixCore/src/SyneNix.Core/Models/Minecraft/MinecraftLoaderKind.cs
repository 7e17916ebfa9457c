/*
 * Mod loader kinds for a Minecraft instance; Vanilla is the default value.
 */
namespace SyneNix.Core.Models.Minecraft;

public enum MinecraftLoaderKind
{
    Vanilla,
    Fabric,
    Quilt,
    Forge,
    NeoForge,
}
