namespace SyneNix.Core.Models.Instances;

public sealed record InstanceRuntimeSettings(
    string? JavaPath,
    int? MinMemoryMb,
    int? MaxMemoryMb,
    int? WindowWidth,
    int? WindowHeight,
    bool? Fullscreen,
    string? ExtraJvmArguments,
    string? PreLaunchCommand,
    string? WrapperCommand,
    string? PostExitCommand,
    bool? AddDraslArguments);
