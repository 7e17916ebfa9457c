/*
 * Sources a mod can come from; CalbeTia is the default (zero) value.
 */
namespace SyneNix.Core.Models.Mods;

public enum ModSourceKind
{
    CalbeTia,
    Modrinth,
    CurseForge,
    Technic,
    Hangar,
    SpigotMc,
    PaperMc,
    ManualArchive,
}
