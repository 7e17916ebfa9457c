using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Auth;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Services.External.AuthProviders;

/// <summary>
/// Local developer account named by the login, available only while
/// <c>EnableOfflineDevAccount</c> is on. No server is asked and the session carries no token; the
/// account id is Minecraft's offline-player UUID of the name, so it is stable across sign-ins.
/// </summary>
public sealed class OfflineDevAuthProvider : IAuthProvider
{
    private readonly ISettingsService _settings;
    private readonly IAccountStore _accountStore;

    public OfflineDevAuthProvider(ISettingsService settings, IAccountStore accountStore)
    {
        _settings = settings;
        _accountStore = accountStore;
    }

    public AuthProviderKind Kind => AuthProviderKind.OfflineDev;

    public string DisplayName => Loc.T("Офлайн-аккаунт разработчика");

    public async Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken)
    {
        if (request.Provider is not AuthProviderKind.OfflineDev)
        {
            return AuthResult.Failure("AUTH_PROVIDER_MISMATCH", Loc.T("Неверный провайдер авторизации."));
        }

        // Settings are read on every sign-in, so turning the option off blocks the next attempt.
        if (!(await _settings.LoadAsync(cancellationToken)).EnableOfflineDevAccount)
        {
            return AuthResult.Failure("AUTH_PROVIDER_DISABLED", Loc.T("Офлайн-аккаунт разработчика выключен в настройках."));
        }

        var name = request.Login?.Trim() ?? string.Empty;
        // Only the ends are trimmed and the case is kept, so "Steve" and "steve" get different
        // ids.
        if (name.Length is < 3 or > 16 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            return AuthResult.Failure("AUTH_NAME_INVALID", Loc.T("Имя игрока: от 3 до 16 латинских букв, цифр или знаков «_»."));
        }

        var account = new LauncherAccount(
            OfflinePlayerId(name),
            name,
            AuthProviderKind.OfflineDev,
            ExternalSubject: $"offline:{name}",
            CreatedAt: DateTimeOffset.UtcNow);
        await _accountStore.SaveAccountAsync(account, cancellationToken);

        return AuthResult.Success(new UserSession(
            account.Id,
            name,
            AuthProviderKind.OfflineDev,
            AccessToken: string.Empty,
            RefreshToken: string.Empty,
            ExpiresAt: DateTimeOffset.MaxValue,
            Roles: ["offline"]));
    }

    /// <summary>UUID v3 of "OfflinePlayer:" + name, as the game derives it for offline players.</summary>
    private static Guid OfflinePlayerId(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // Sets the high nibble of byte 6 to 3, the UUID version; 0xA7 becomes 0x37.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        // Sets the top two bits of byte 8 to 10, the RFC 4122 variant; 0xD2 becomes 0x92.
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        // bigEndian keeps the bytes in hash order, so the text form reads the same as the hash.
        return new Guid(hash, bigEndian: true);
    }
}
