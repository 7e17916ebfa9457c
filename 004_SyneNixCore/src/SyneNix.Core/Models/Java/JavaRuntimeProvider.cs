/*
 * Java runtime sources; an unset value reads as Mojang, the zero member.
 */
namespace SyneNix.Core.Models.Java;

public enum JavaRuntimeProvider
{
    Mojang,
    AdoptiumTemurin,
    AzulZulu,
    Custom,
}
