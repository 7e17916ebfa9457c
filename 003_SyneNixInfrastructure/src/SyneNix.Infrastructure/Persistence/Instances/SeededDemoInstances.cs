/*
 * Recognizes the two seeded sample instances by their fixed ids. Either one counts as unused only
 * when its directory does not exist on disk.
 */
namespace SyneNix.Infrastructure.Persistence.Instances;

internal static class SeededDemoInstances
{
    private static readonly Guid SmpPackId = Guid.Parse("dddddddd-dddd-dddd-dddd-dddddddddddd");
    private static readonly Guid BuilderId = Guid.Parse("eeeeeeee-eeee-eeee-eeee-eeeeeeeeeeee");

    public static bool IsUnusedSeed(Core.Models.Launching.GameInstance instance)
        => (instance.Id == SmpPackId || instance.Id == BuilderId)
           && !Directory.Exists(instance.Directory);
}
