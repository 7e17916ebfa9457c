using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Services.Instances;

namespace SyneNix.Core.Services.Launcher;

/// <summary>
/// InstallVersionAsync has a default body. An implementation that does not override it fails every
/// pinned install with CONTENT_PIN_UNSUPPORTED.
/// </summary>
public interface IContentInstallService
{
    Task<ContentInstallResult> InstallAsync(
        string contentType,
        string contentKey,
        string instanceDirectory,
        IProgress<double> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Ставит контент на конкретную версию (<c>&lt;contentKey&gt;/&lt;version&gt;</c>) —
    /// так же, как русификатор: миссии остаются играбельными, а конфликт с миром на другой
    /// версии исключён директорией, а не надеждой на удаление.
    ///
    /// Дефолтная реализация для тестовых фейков: версия отвергается явно, а не
    /// молча откатывается к двухаргументному варианту.
    /// </summary>
    Task<ContentInstallResult> InstallVersionAsync(
        string contentType,
        string contentKey,
        string version,
        string instanceDirectory,
        IProgress<double> progress,
        CancellationToken cancellationToken)
        => Task.FromResult(ContentInstallResult.Fail(
            "CONTENT_PIN_UNSUPPORTED",
            "Эта версия установщика не поддерживает закреплённые версии контента."));
}

/// <summary>Результат установки контента.</summary>
public sealed record ContentInstallResult(
    bool Success,
    string? ErrorCode,
    string? ErrorMessage,
    string? Version,
    IReadOnlyList<string> InstalledFiles,
    string? RecoveryFolder = null)
{
    // Предыдущий установочный корень переживает журнал только при этом коде —
    // UI обязан разобрать его сам, а не через MoveContentAsync поверх чужой
    // папки с возможно выжившим bootstrap.
    public const string RecoveryRequiredCode = "CONTENT_RECOVERY_REQUIRED";

    /// <summary>
    /// A failure carries no version and an empty file list. RecoveryFolder stays null.
    /// </summary>
    public static ContentInstallResult Fail(string code, string message) =>
        new(false, code, message, null, Array.Empty<string>());

    /// <summary>
    /// This is the only factory that sets RecoveryFolder. Callers test ErrorCode against
    /// RecoveryRequiredCode to know the folder is there.
    /// </summary>
    public static ContentInstallResult RecoveryRequired(string message, string folder) =>
        new(false, RecoveryRequiredCode, message, null, Array.Empty<string>(), folder);
}
