/*
 * Keeps sign-in sessions as a JSON list in auth-sessions.json under the app root, and keeps each
 * refresh token apart from that list in the secret store. SaveAsync stores the token first, then
 * rewrites the list inside JsonFileStore.LockedAsync. If the secret store is unavailable, it
 * records the session without a token and warns the user. DeleteAsync removes the list entries
 * first, then the secret.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Notifications;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Notifications;
using SyneNix.Core.Services.Security;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Accounts;

public sealed class JsonAuthSessionStore : IAuthSessionStore
{
    private const string RefreshTokenPrefix = "auth.ft.refreshToken.";

    private readonly AppPaths _paths;
    private readonly ISecretStore _secretStore;
    /// <summary>
    /// A factory rather than a service. It is invoked only when a warning must be sent, and a null
    /// factory or a null result means no warning.
    /// </summary>
    private readonly Func<INotificationService>? _notifications;

    public JsonAuthSessionStore(AppPaths paths, ISecretStore secretStore,
        Func<INotificationService>? notifications = null)
    {
        _paths = paths;
        _secretStore = secretStore;
        _notifications = notifications;
    }

    private string SessionsFile => Path.Combine(_paths.Root, "auth-sessions.json");

    public async Task SaveAsync(UserSession session, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace token skips the secret store, and the stored entry records
        // false.
        var hasRefreshToken = !string.IsNullOrWhiteSpace(session.RefreshToken);

        if (hasRefreshToken)
        {
            try
            {
                await _secretStore.SaveSecretAsync(GetRefreshTokenSecretName(session.AccountId), session.RefreshToken!,
                    cancellationToken);
            }
            catch (SecretStorageUnavailableException)
            {
                // Нет поддерживаемого хранилища секретов: вход всё равно авторизует,
                // но без сохранения между запусками. Предупреждаем, иначе вход кажется забытым.
                hasRefreshToken = false;
                await TellSignInNotSavedAsync(cancellationToken);
            }
        }

        await JsonFileStore.LockedAsync(SessionsFile, async () =>
        {
            // Reading, filtering and writing inside one LockedAsync call keeps the whole rewrite
            // together under that call.
            var active = await ListAsync(cancellationToken);
            // An entry is replaced only when both AccountId and Provider match. The same account
            // under another provider keeps its own entry.
            var updated = active
                .Where(x => x.AccountId != session.AccountId || x.Provider != session.Provider)
                .ToList();
            updated.Add(new StoredAuthSession(
                session.AccountId,
                session.Provider,
                session.DisplayName,
                session.ExpiresAt,
                DateTimeOffset.UtcNow,
                hasRefreshToken,
                session.Roles));
            // The list is saved sorted by DisplayName, ignoring case, so its order on disk never
            // follows save order.
            await JsonFileStore.WriteAsync(SessionsFile, updated.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
                cancellationToken);
        }, cancellationToken);
    }

    private async Task TellSignInNotSavedAsync(CancellationToken cancellationToken)
    {
        var notifications = _notifications?.Invoke();
        if (notifications is null)
            return;
        // Each such failure uses the same DedupKey, "auth:not-saved".
        await notifications.PublishAsync(new LauncherNotification(
            Guid.NewGuid(), LauncherNotificationKind.Warning,
            Loc.T("Вход не сохраняется на этом компьютере"),
            Loc.T("Не найдено защищённое хранилище паролей системы (keyring: GNOME Keyring, KWallet), поэтому лаунчер не записывает вход на диск. После перезапуска войдите снова. Чтобы вход сохранялся, установите и разблокируйте хранилище паролей и пакет secret-tool (libsecret-tools)."),
            DateTimeOffset.UtcNow, DedupKey: "auth:not-saved"), cancellationToken);
    }

    public async Task<StoredAuthSession?> LoadAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Matches on AccountId alone. If entries for several providers exist, the first in file
        // order, which is DisplayName order, wins.
        return (await ListAsync(cancellationToken)).FirstOrDefault(x => x.AccountId == accountId);
    }

    public Task<string?> ReadRefreshTokenAsync(Guid accountId, CancellationToken cancellationToken)
    {
        return _secretStore.ReadSecretAsync(GetRefreshTokenSecretName(accountId), cancellationToken);
    }

    public async Task<IReadOnlyList<StoredAuthSession>> ListAsync(CancellationToken cancellationToken)
    {
        // A null read result becomes an empty list, so callers never get null.
        return await JsonFileStore.ReadAsync<List<StoredAuthSession>>(SessionsFile, cancellationToken) ?? [];
    }

    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(SessionsFile, async () =>
        {
            var active = await ListAsync(cancellationToken);
            // Drops every entry with this AccountId, whatever its provider.
            await JsonFileStore.WriteAsync(SessionsFile, active.Where(x => x.AccountId != accountId).ToList(),
                cancellationToken);
        }, cancellationToken);

        // Runs after the lock is released. The secret name depends only on the account id.
        await _secretStore.DeleteSecretAsync(GetRefreshTokenSecretName(accountId), cancellationToken);
    }

    /// <summary>Секреты входа (refresh-токен).</summary>
    public static bool IsSignInSecret(string name) =>
        name.StartsWith(RefreshTokenPrefix, StringComparison.Ordinal);

    /// <summary>
    /// The "D" format gives hyphenated digits, so a secret name is the prefix plus an id such as
    /// 00000000-0000-0000-0000-000000000000.
    /// </summary>
    private static string GetRefreshTokenSecretName(Guid accountId) => $"{RefreshTokenPrefix}{accountId:D}";
}
