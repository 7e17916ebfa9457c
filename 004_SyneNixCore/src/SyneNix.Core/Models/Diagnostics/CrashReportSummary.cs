/*
 * Shortened crash report fields plus an Id and FilePath, without stack trace or environment
 * details.
 */
namespace SyneNix.Core.Models.Diagnostics;

public sealed record CrashReportSummary(
    string Id,
    DateTimeOffset OccurredAtUtc,
    string Context,
    string ExceptionType,
    string Message,
    string FilePath);
