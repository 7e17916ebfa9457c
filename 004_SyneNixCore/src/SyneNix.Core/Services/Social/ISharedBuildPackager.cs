using SyneNix.Core.Models.Social;

namespace SyneNix.Core.Services.Social;

/// <summary>Bundle lifecycle: the snapshot is the whole launchable
/// profile (reference layout: <c>config/</c>, <c>resourcepacks/</c>,
/// <c>shaderpacks/</c>, <c>effects/</c>), so a friend sees the same mods,
/// resources and effects, while instance-local identity stays home.</summary>
public interface ISharedBuildPackager
{
    /// <summary>Zip the profile's config + resources + shaders + effects
    /// (and the launcher-private manifest) for upload.</summary>
    Task<SharedBuildPack> PackAsync(SyneNix.Core.Models.Instances.GameInstanceProfile instance, CancellationToken cancellationToken);

    /// <summary>Unpack a friend's snapshot into a NEW profile that already
    /// carries the same mods, resources and effects. The local bulk ingest
    /// (same composition rules remote apply_snapshot honours) runs
    /// targeted at just that one new profile; <paramref name="progress"/>
    /// reports the ingest phases for the "Установка" overlay (mods count
    /// dominates a modpack install's latency, so it must not look frozen).</summary>
    Task<SyneNix.Core.Models.Instances.GameInstanceProfile> InstallAsync(
        SharedBuildInfo build,
        string instanceName,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
