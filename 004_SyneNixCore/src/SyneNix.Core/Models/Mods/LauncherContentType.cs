/*
 * Content types the launcher handles; an unset value reads as Mod.
 */
namespace SyneNix.Core.Models.Mods;

public enum LauncherContentType
{
    Mod,
    Modpack,
    ResourcePack,
    ShaderPack,
    Plugin,
    DataPack,
}
