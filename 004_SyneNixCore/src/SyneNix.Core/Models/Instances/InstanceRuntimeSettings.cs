/*
 * Per-instance launch options for the Java path, memory, window size, JVM arguments and commands
 * run around launch.
 */
namespace SyneNix.Core.Models.Instances;

/// <summary>
/// Every member is nullable and defaults to null, so any subset may be given.
/// </summary>
public sealed record InstanceRuntimeSettings(
    string? JavaPath = null,
    int? MinMemoryMb = null,
    int? MaxMemoryMb = null,
    int? WindowWidth = null,
    int? WindowHeight = null,
    bool? Fullscreen = null,
    string? ExtraJvmArguments = null,
    string? PreLaunchCommand = null,
    string? WrapperCommand = null,
    string? PostExitCommand = null,
    bool? AddDraslArguments = null);
