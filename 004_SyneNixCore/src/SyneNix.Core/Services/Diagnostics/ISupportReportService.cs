namespace SyneNix.Core.Services.Diagnostics;

/// <summary>Готовит технический отчёт лаунчера для обращения в поддержку.</summary>
public interface ISupportReportService
{
    /// <summary>
    /// Краткое описание состава отчёта.
    /// </summary>
    string ContentsDescription { get; }

    /// <summary>
    /// ContentsDescription describes what this report contains.
    /// </summary>
    Task<string> CreateAsync(CancellationToken cancellationToken);
}
