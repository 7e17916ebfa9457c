/*
 * Inputs for creating an instance, with an optional source directory that may be null.
 */
namespace SyneNix.Core.Models.Instances;

public sealed record CreateInstanceRequest(
    string Name,
    string MinecraftVersion,
    string Loader,
    string? SourceInstanceDirectory,
    InstanceRuntimeSettings Runtime,
    IReadOnlyList<string> ModGroupIds);
