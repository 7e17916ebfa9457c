using SyneNix.Infrastructure.Security;
using SyneNix.Core.Models.Settings;

namespace SyneNix.App.Services.Auth;

/// <summary>
/// Состояние PIN-кода лаунчера с точки зрения UI: установлен ли он, сколько было
/// неверных попыток, до какого времени он заблокирован и нужно ли ещё вводить пароль.
/// </summary>
public sealed record PinState(
    bool IsSet,
    int FailedAttempts,
    DateTimeOffset? LockedUntilUtc,
    bool PasswordRequired)
{
    /// <summary>
    /// Default for no PIN: not set, no failed attempts, no lock, no password needed.
    /// </summary>
    public static PinState None { get; } = new(false, 0, null, false);
}
