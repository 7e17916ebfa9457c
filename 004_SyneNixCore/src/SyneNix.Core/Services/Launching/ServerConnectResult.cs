using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Launcher;

namespace SyneNix.Core.Services.Launching;

/// <summary>Шаги кнопки сервера — для UI.</summary>
public sealed record ServerConnectProgress(string Stage, string Message);

/// <summary>Результат подключения к серверу.</summary>
public sealed record ServerConnectResult(
    bool Success,
    string ErrorCode,
    string Message,
    Task<GameProcessResult>? GameExit,
    GameLogFeed? Log = null,
    string? RecoveryFolder = null)
{
    /// <summary>
    /// GameExit is null, so there is no game process to await. Log and RecoveryFolder stay null
    /// too.
    /// </summary>
    public static ServerConnectResult Fail(string code, string message) =>
        new(false, code, message, null);
}
