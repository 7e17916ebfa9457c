/*
 * Possible states of an instance root folder; an unset value reads as Owned.
 */
namespace SyneNix.Core.Models.Instances;

public enum InstanceRootStatus
{
    Owned,
    LegacyUnmarked,
    Missing,
    OutsideInstancesFolder,
    UnsafeFolder,
    SharedWithAnotherInstance,
    OwnedByAnotherInstance,
}
