/*
 * Wraps a game instance with its runtime settings, mod group ids and string metadata.
 */
namespace SyneNix.Core.Models.Instances;

using SyneNix.Core.Models.Launching;

public sealed record GameInstanceProfile(
    GameInstance Instance,
    InstanceRuntimeSettings Runtime,
    IReadOnlyList<string> ModGroupIds,
    IReadOnlyDictionary<string, string> Metadata);
