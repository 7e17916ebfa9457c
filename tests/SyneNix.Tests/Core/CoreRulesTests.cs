/*
 * Checks two core rules: which instance folder statuses allow changes, and that each optimization
 * role group holds mods of one role.
 */
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;

namespace SyneNix.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void OnlyOwnedAndLegacyInstanceFoldersAllowChanges()
    {
        // Every enum value is checked, so any further status that allows changes fails the
        // exact-list assertion.
        InstanceRootStatus[] allowed = Enum.GetValues<InstanceRootStatus>().Where(status => status.AllowsChanges()).ToArray();

        Assert.Equal([InstanceRootStatus.Owned, InstanceRootStatus.LegacyUnmarked], allowed);
        Assert.Null(InstanceRootStatus.Owned.Describe());
        Assert.NotNull(InstanceRootStatus.SharedWithAnotherInstance.Describe());
    }

    [Fact]
    public void OptimizationSetLoadsOneGroupPerRole()
    {
        IReadOnlyList<IReadOnlyList<OptimizationMod>> roles = OptimizationSet.Roles;

        Assert.NotEmpty(roles);
        Assert.All(roles, role => Assert.Single(role.Select(mod => mod.Role).Distinct()));
        // The loader name is padded with spaces, and at least one mod must still support it.
        Assert.Contains(OptimizationSet.Mods, mod => mod.Supports(" Fabric "));
    }
}
