namespace SyneNix.Core.Services.Diagnostics;

/// <summary>Черновик кандидата в issue: вся диагностика и вложения — до POST.</summary>
public sealed record CrashReportDraft(
    string BuildName,
    string Diagnostics,
    IReadOnlyList<string> Parts,
    bool HasCrashReport);

/// <summary>Ошибки сбора crash-issue — код для UI-рендеринга.</summary>
public sealed class CrashReportException : Exception
{
    /// <summary>
    /// Only the message reaches the base Exception; Code is kept separately.
    /// </summary>
    public CrashReportException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}
