/*
 * Reports install progress as a stage, bytes done, an optional total, and a message.
 */
namespace SyneNix.Core.Models.Java;

public sealed record JavaRuntimeInstallProgress(
    string Stage,
    long CompletedBytes,
    long? TotalBytes,
    string Message);
