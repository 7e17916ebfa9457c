/*
 * Immutable snapshot of one failure: when and in what context it happened, the exception's type,
 * message and full text, plus app version and platform details.
 */
using System.Runtime.InteropServices;

namespace SyneNix.Core.Models.Diagnostics;

public sealed record CrashReport(
    DateTimeOffset OccurredAtUtc,
    string Context,
    string ExceptionType,
    string Message,
    string StackTrace,
    string AppVersion,
    string OsDescription,
    string ProcessArchitecture)
{
    /// <summary>
    /// Stamps the current UTC time and keeps the full type name when one exists; StackTrace
    /// receives Exception.ToString(), so it also holds the type, message and any inner exceptions.
    /// </summary>
    public static CrashReport FromException(Exception exception, string context, string appVersion) =>
        new(
            DateTimeOffset.UtcNow,
            context,
            exception.GetType().FullName ?? exception.GetType().Name,
            exception.Message,
            exception.ToString(),
            appVersion,
            RuntimeInformation.OSDescription,
            RuntimeInformation.ProcessArchitecture.ToString());
}
