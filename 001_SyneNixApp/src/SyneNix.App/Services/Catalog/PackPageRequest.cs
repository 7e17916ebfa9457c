/*
 * Carries the saved group shown on the "pack" route, null until Set.
 */
using SyneNix.Core.Models.Mods;

namespace SyneNix.App.Services.Catalog;

public sealed class PackPageRequest
{
    public const string Route = "pack";

    public ModGroup? Pack { get; private set; }

    public void Set(ModGroup pack) => Pack = pack;
}
