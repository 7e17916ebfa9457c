/*
 * Local server software kinds; Vanilla is the default (zero) value.
 */
namespace SyneNix.Core.Models.Servers;

public enum LocalServerKind
{
    Vanilla,
    Fabric,
    Forge,
    NeoForge,
    Paper,
    Purpur,
}
