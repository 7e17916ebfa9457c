namespace SyneNix.Core.Services.Diagnostics;

/// <summary>
/// Создание и отправка отчёта о падении Minecraft.
/// </summary>
public interface ICrashReportService
{
    /// <summary>
    /// Build first, let the user review the draft, then submit it with a comment.
    /// </summary>
    Task<CrashReportDraft> BuildAsync(string instanceDirectory, string buildName, CancellationToken cancellationToken);

    /// <param name="draft">Черновик, проверенный пользователем.</param>
    /// <param name="comment">Комментарий пользователя.</param>
    Task<string> SubmitAsync(CrashReportDraft draft, string comment, CancellationToken cancellationToken);
}
