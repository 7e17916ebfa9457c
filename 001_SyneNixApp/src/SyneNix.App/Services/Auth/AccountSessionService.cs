using System.Collections.Concurrent;
using System.Text.Json;
using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using Microsoft.Extensions.Logging;

namespace SyneNix.App.Services.Auth;

/// <summary>
/// The single FT session of the launcher process. Wraps the browserless auth provider and
/// the session store into the contract external clients consume: <see cref="ICurrentAccountProvider"/>
/// for identity, <see cref="IAccessTokenProvider"/> for short-lived access tokens.
/// </summary>
public sealed class AccountSessionService : IAccountSessionService, IAccessTokenProvider, ICurrentAccountProvider
{
    // Refresh a minute before expiry so a call in flight never carries a token that dies
    // mid-request.
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(60);

    // Errors from token refresh that mean the stored session is unrecoverable and must be
    // dropped, so the next start falls back to sign-in instead of looping on a dead token.
    private static readonly HashSet<string> InvalidSessionCodes = new()
    {
        "FT_AUTH_SESSION_INVALID",
        "FT_AUTH_ACCOUNT_INACTIVE",
        "FT_AUTH_REFRESH_TOKEN_REQUIRED"
    };

    private readonly IAuthProvider _ftProvider;
    private readonly IAuthSessionStore _sessionStore;
    private readonly IFtApiClient _apiClient;
    private readonly ILogger<AccountSessionService> _logger;
    private readonly IAccountUnlock? _unlock;
    /// <summary>
    /// Serialises refreshes so two callers cannot spend the same one-shot refresh token.
    /// SwitchToAsync holds it too, so a switch never overlaps a token refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Replaced as a whole by Apply, SignOutAsync and Detach, never mutated. Readers take one
    /// snapshot, and GetAccessTokenAsync compares snapshots by reference.
    /// </summary>
    private UserSession? _current;

    public AccountSessionService(
        IEnumerable<IAuthProvider> providers,
        IAuthSessionStore sessionStore,
        IFtApiClient apiClient,
        ILogger<AccountSessionService> logger,
        IAccountUnlock? unlock = null)
    {
        _unlock = unlock;
        ArgumentNullException.ThrowIfNull(providers);
        // Only the first provider of kind CalbeTia is used. If none is registered, construction
        // fails instead of the first sign-in.
        _ftProvider = providers.FirstOrDefault(p => p.Kind == AuthProviderKind.CalbeTia)
                      ?? throw new InvalidOperationException("FT API auth provider is not registered.");
        _sessionStore = sessionStore;
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// The active sign-in as the app sees it: identity plus short-lived tokens. Anything that needs
    /// the signed-in user's data should inject <see cref="ICurrentAccountProvider"/> instead of
    /// holding this service directly.
    /// </summary>
    public UserSession? Current => _current;

    public event EventHandler? SessionChanged;

    /// <summary>Last identity announced to subscribers, for detecting real account changes.</summary>
    private Guid? _announcedAccountId;

    /// <summary>Account already unlocked by the restore PIN prompt, so the immediate
    /// follow-up credential handshake must not ask for the PIN a second time.</summary>
    private Guid? _unlockedForRestore;

    /// <inheritdoc />
    public Guid? CurrentAccountId => _current?.AccountId;

    /// <inheritdoc />
    public event EventHandler? AccountChanged;

    public async Task<AuthResult> SignInAsync(string login, string password, CancellationToken cancellationToken)
    {
        var result = await _ftProvider.AuthenticateAsync(new AuthRequest(AuthProviderKind.CalbeTia, login, password), cancellationToken);
        Apply(result, "login");
        // Neither call changes state unless the result is authenticated with a session. A
        // challenge or failure leaves the current session as it was.
        OnPasswordSignIn(result);
        return result;
    }

    public async Task<AuthResult> VerifyMfaAsync(string login, AuthMfaChallenge challenge, string code, CancellationToken cancellationToken)
    {
        // The second step sends no password: the challenge token and code travel in Extra.
        var result = await _ftProvider.AuthenticateAsync(new AuthRequest(
            AuthProviderKind.CalbeTia,
            login,
            Extra: new Dictionary<string, string>
            {
                ["mfaChallengeToken"] = challenge.ChallengeToken,
                ["mfaCode"] = code
            }), cancellationToken);
        Apply(result, "mfa");
        OnPasswordSignIn(result);
        return result;
    }

    /// <summary>
    /// Unlocks the most recent saved account by PIN before the auto-restore handshake.
    /// <see cref="UnlockOutcome.PasswordRequired"/> removes that account's saved session —
    /// the next launch then shows the normal sign-in.
    /// </summary>
    public async Task<UnlockOutcome> UnlockLastSavedAsync(CancellationToken cancellationToken)
    {
        var stored = await LastSavedAsync(cancellationToken);
        // With nothing saved there is nothing to guard, so startup goes on and TryRestoreAsync
        // then returns null.
        if (stored is null) return UnlockOutcome.Unlocked;
        var outcome = await UnlockAsync(stored.AccountId, stored.DisplayName, cancellationToken);
        if (outcome == UnlockOutcome.Unlocked)
        {
            // A one-time pass for TryRestoreAsync, which clears it on its next call.
            _unlockedForRestore = stored.AccountId;
        }
        else if (outcome == UnlockOutcome.PasswordRequired)
        {
            // Cancelled deletes nothing and sets no pass, so a later TryRestoreAsync prompts
            // again.
            await LockOutAsync(stored.AccountId, cancellationToken);
        }
        return outcome;
    }

    private async Task<StoredAuthSession?> LastSavedAsync(CancellationToken cancellationToken)
    {
        var sessions = await _sessionStore.ListAsync(cancellationToken);
        // Same filter and order as ListSavedAccountsAsync, so "last saved" is the first card in
        // that list.
        return sessions
            .Where(session => session.Provider == AuthProviderKind.CalbeTia && session.HasRefreshToken)
            .OrderByDescending(session => session.UpdatedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// With no unlock service registered, every account counts as unlocked.
    /// </summary>
    private Task<UnlockOutcome> UnlockAsync(Guid accountId, string displayName, CancellationToken cancellationToken)
        => _unlock?.UnlockAsync(accountId, displayName, cancellationToken)
           ?? Task.FromResult(UnlockOutcome.Unlocked);

    private async Task<AuthResult> LockOutAsync(Guid accountId, CancellationToken cancellationToken)
    {
        _logger.LogWarning("Too many wrong PINs for account {AccountId}: its saved sign-in is removed.", accountId);
        await _sessionStore.DeleteAsync(accountId, cancellationToken);
        _unlock?.Forget(accountId);
        // Callers decide what to do with this result; UnlockLastSavedAsync discards it and returns
        // only the outcome.
        return AuthResult.Failure(
            "FT_AUTH_PIN_LOCKED",
            global::SyneNix.Core.Localization.Loc.T("PIN введён неверно слишком много раз. Сохранённый вход удалён — войдите с паролем."));
    }

    private void OnPasswordSignIn(AuthResult result)
    {
        if (result is { IsAuthenticated: true, Session: { } session })
        {
            PasswordProvenAccountId = session.AccountId;
            _unlock?.OnPasswordSignIn(session.AccountId);
        }
    }

    /// <inheritdoc />
    public Guid? PasswordProvenAccountId { get; private set; }

    public async Task<AuthResult?> TryRestoreAsync(CancellationToken cancellationToken)
    {
        var stored = await LastSavedAsync(cancellationToken);
        if (stored is null) return null;
        // UnlockLastSavedAsync may have shown the prompt already and its PIN counts: do not
        // ask again for the same account on this start.
        var prompted = _unlockedForRestore;
        // Cleared before any await, so the pass is used at most once. If the newest saved account
        // differs from the one unlocked, the PIN is asked again.
        _unlockedForRestore = null;
        if (prompted != stored.AccountId)
        {
            switch (await UnlockAsync(stored.AccountId, stored.DisplayName, cancellationToken))
            {
                // A cancelled prompt keeps the saved session; the caller simply gets no restore.
                case UnlockOutcome.Cancelled: return null;
                case UnlockOutcome.PasswordRequired: return await LockOutAsync(stored.AccountId, cancellationToken);
            }
        }
        var refreshToken = await _sessionStore.ReadRefreshTokenAsync(stored.AccountId, cancellationToken);
        // A session without a readable refresh token can never resume, so it is removed rather
        // than retried on every start.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            await _sessionStore.DeleteAsync(stored.AccountId, cancellationToken);
            return null;
        }

        var result = await RefreshWithRaceRetryAsync(stored.AccountId, stored.DisplayName, refreshToken, cancellationToken);
        // Only the listed codes delete the session. Any other failure, such as a network error,
        // keeps it for the next start.
        if (!result.IsAuthenticated && result.ErrorCode is not null && InvalidSessionCodes.Contains(result.ErrorCode))
        {
            _logger.LogInformation("Stored FT session is no longer valid ({ErrorCode}); removing it.", result.ErrorCode);
            await _sessionStore.DeleteAsync(stored.AccountId, cancellationToken);
        }

        // On failure Apply only logs, so _current keeps whatever it held.
        Apply(result, "restore");
        return result;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var session = _current;
        // Fast path without the gate. Example: expiry at 10:05:00 and now 10:04:30 leaves 30 s,
        // which is not over 60, so it refreshes. At 10:03:00 (120 s left) the token is returned as
        // is.
        if (session is null || session.ExpiresAt - DateTimeOffset.UtcNow > RefreshAhead)
            return session?.AccessToken;

        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Re-check under the gate: a parallel caller may have just refreshed.
            session = _current;
            if (session is null || session.ExpiresAt - DateTimeOffset.UtcNow > RefreshAhead)
                return session?.AccessToken;

            // A session with no refresh token gets null once inside the refresh window, even if
            // the old token has seconds left.
            if (string.IsNullOrWhiteSpace(session.RefreshToken))
                return null;

            var result = await RefreshWithRaceRetryAsync(session.AccountId, session.DisplayName, session.RefreshToken, cancellationToken);
            // The session may have been signed out or detached while the refresh was in flight.
            if (!ReferenceEquals(_current, session))
                return null;
            Apply(result, "token refresh");
            // Apply has only logged this failure; the dead session is cleared here and subscribers
            // are told.
            if (!result.IsAuthenticated && result.ErrorCode is not null && InvalidSessionCodes.Contains(result.ErrorCode))
            {
                await _sessionStore.DeleteAsync(session.AccountId, cancellationToken);
                _current = null;
                RaiseChanged();
            }

            // Read _current again because Apply has just replaced it with the refreshed session.
            return result.IsAuthenticated ? _current?.AccessToken : null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Rotation makes a refresh token one-shot on the server: if another process sharing
    /// this sign-in rotated it first, it answers FT_AUTH_REFRESH_RACE while the store
    /// already holds the successor — retry once with that instead of dropping the session.
    /// </summary>
    private async Task<AuthResult> RefreshWithRaceRetryAsync(Guid accountId, string displayName, string refreshToken, CancellationToken cancellationToken)
    {
        var result = await RefreshOnceAsync(displayName, refreshToken, cancellationToken);
        // Only the race code earns a retry, and there is at most one retry.
        if (result.IsAuthenticated || result.ErrorCode != "FT_AUTH_REFRESH_RACE")
            return result;

        var stored = await _sessionStore.ReadRefreshTokenAsync(accountId, cancellationToken);
        // If the store holds nothing new, a retry would replay the spent token, so the race
        // failure is returned.
        if (string.IsNullOrWhiteSpace(stored) || string.Equals(stored, refreshToken, StringComparison.Ordinal))
            return result;

        _logger.LogInformation("Refresh token was rotated by another process; retrying with the stored one.");
        return await RefreshOnceAsync(displayName, stored, cancellationToken);
    }

    private Task<AuthResult> RefreshOnceAsync(string displayName, string refreshToken, CancellationToken cancellationToken)
        => _ftProvider.AuthenticateAsync(new AuthRequest(
            AuthProviderKind.CalbeTia,
            displayName,
            Extra: new Dictionary<string, string> { ["refreshToken"] = refreshToken }), cancellationToken);

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        var session = _current;
        if (session is null)
            return;

        // The current access token names the server session to revoke. A failure here does not
        // block the local sign-out.
        if (!await _apiClient.LogoutAsync(session.AccessToken, cancellationToken))
        {
            _logger.LogWarning("FT server session could not be revoked; the local session is removed anyway.");
        }

        // Unlike Detach, this removes the saved session, so the account is no longer resumable.
        await _sessionStore.DeleteAsync(session.AccountId, cancellationToken);
        _current = null;
        _logger.LogInformation("FT session signed out.");
        RaiseChanged();
    }

    public async Task<IReadOnlyList<SavedAccount>> ListSavedAccountsAsync(CancellationToken cancellationToken)
    {
        var sessions = await _sessionStore.ListAsync(cancellationToken);
        // Only FT accounts with a refresh token can be resumed without a password — the
        // launcher only speaks the FT API auth provider.
        return sessions
            .Where(session => session.Provider == AuthProviderKind.CalbeTia && session.HasRefreshToken)
            .OrderByDescending(session => session.UpdatedAtUtc)
            .Select(session => new SavedAccount(session.AccountId, session.DisplayName, session.UpdatedAtUtc))
            .ToArray();
    }

    public async Task<AuthResult> SwitchToAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var stored = await _sessionStore.LoadAsync(accountId, cancellationToken);
        // A missing record skips the PIN prompt and falls through to the failure below.
        if (stored is not null)
        {
            switch (await UnlockAsync(accountId, stored.DisplayName, cancellationToken))
            {
                case UnlockOutcome.Cancelled:
                    return AuthResult.Failure(
                        "FT_AUTH_PIN_CANCELLED",
                        global::SyneNix.Core.Localization.Loc.T("Вход отменён: PIN-код не введён."));
                case UnlockOutcome.PasswordRequired:
                    return await LockOutAsync(accountId, cancellationToken);
            }
        }
        var refreshToken = stored is null ? null : await _sessionStore.ReadRefreshTokenAsync(accountId, cancellationToken);
        // _current is untouched on this path, but the store entry is deleted.
        if (stored is null || string.IsNullOrWhiteSpace(refreshToken))
        {
            await _sessionStore.DeleteAsync(accountId, cancellationToken);
            return AuthResult.Failure(
                "FT_AUTH_SESSION_INVALID",
                global::SyneNix.Core.Localization.Loc.T("Сохранённый вход больше не действует. Войдите с паролем."));
        }

        // While held, a concurrent GetAccessTokenAsync waits. If this switch replaces _current,
        // its reference check then returns null for the old session.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var result = await RefreshWithRaceRetryAsync(accountId, stored.DisplayName, refreshToken, cancellationToken);
            if (!result.IsAuthenticated && result.ErrorCode is not null && InvalidSessionCodes.Contains(result.ErrorCode))
                await _sessionStore.DeleteAsync(accountId, cancellationToken);
            Apply(result, "account switch");
            return result;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public void Detach()
    {
        // Nothing to detach means no events.
        if (_current is null) return;
        _logger.LogInformation("FT account {AccountId} detached for an account switch; its saved session is kept.", _current.AccountId);
        _current = null;
        // With no identity, AccountChanged fires, and fires again when the next account is
        // applied.
        RaiseChanged();
    }

    /// <summary>
    /// SessionChanged fires on every session job — including a restore that merely
    /// re-establishes the same account at startup. AccountChanged fires only when the
    /// signed-in identity really differs from the last announced one, so it can drive
    /// removal of cached per-account content without losing local presence data on
    /// every launch.
    /// </summary>
    private void RaiseChanged()
    {
        SessionChanged?.Invoke(this, EventArgs.Empty);
        var accountId = _current?.AccountId;
        // Guid? equality treats null == null as unchanged. Refreshing the same account only raises
        // SessionChanged; restore of A at startup raises AccountChanged once (null → A).
        if (accountId == _announcedAccountId) return;
        // Updated before invoking, so a handler that triggers another change compares against the
        // new identity.
        _announcedAccountId = accountId;
        AccountChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(AuthResult result, string operation)
    {
        if (result is not { IsAuthenticated: true, Session: not null })
        {
            _logger.LogInformation("FT auth {Operation} did not authenticate: {ErrorCode}", operation, result.ErrorCode);
            return;
        }

        // A different account, or one resumed from a saved session, has not proven its
        // password in this run.
        if (result.Session.AccountId != PasswordProvenAccountId || operation is "restore" or "account switch")
            PasswordProvenAccountId = null;

        // Set before RaiseChanged so handlers see the new session.
        _current = result.Session;
        _logger.LogInformation("FT auth {Operation} succeeded for account {AccountId}", operation, result.Session.AccountId);
        RaiseChanged();
    }
}
