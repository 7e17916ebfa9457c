/*
 * Immutable snapshot of one download: its source, target path, size, progress, state and optional
 * error message.
 */
namespace SyneNix.Core.Models.Downloads;

public sealed record DownloadItem(
    Guid Id,
    string Title,
    string Source,
    string TargetPath,
    long SizeBytes,
    double Progress,
    DownloadState State,
    string? ErrorMessage);
