using SyneNix.Core.Models.Auth;

namespace SyneNix.App.Services.Auth;

/// <summary>
/// An account the launcher remembers and can switch to with no password: its saved session
/// holds a refresh token, so it resumes through the same no-browser API handshake the
/// last-used account uses at startup.
/// </summary>
public sealed record SavedAccount(Guid AccountId, string DisplayName, DateTimeOffset LastUsedUtc);

/// <summary>
/// App-side ownership of the FT API session.
/// </summary>
public interface IAccountSessionService
{
    /// <summary>
    /// Null when signed out, detached, or when a refresh found the session dead.
    /// </summary>
    UserSession? Current { get; }
    event EventHandler? SessionChanged;

    /// <summary>Raised only when the signed-in identity really changes.</summary>
    event EventHandler? AccountChanged;

    Task<AuthResult> SignInAsync(string login, string password, CancellationToken cancellationToken);
    Task<AuthResult> VerifyMfaAsync(string login, AuthMfaChallenge challenge, string code, CancellationToken cancellationToken);
    /// <summary>
    /// Null when nothing is saved, no refresh token is stored, or the PIN prompt was cancelled.
    /// Otherwise a result, failed ones included (such as FT_AUTH_PIN_LOCKED).
    /// </summary>
    Task<AuthResult?> TryRestoreAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Does nothing when no session is active. Otherwise it removes the saved session even if
    /// server revocation fails.
    /// </summary>
    Task SignOutAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Accounts the launcher remembers with their sessions, most recently used first.
    /// Sessions without a refresh token cannot be resumed without a password and are not listed.
    /// </summary>
    Task<IReadOnlyList<SavedAccount>> ListSavedAccountsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Switches to a remembered account with no password by resuming its saved session: the
    /// stored refresh token is exchanged for a new access token, exactly like a launch
    /// restore. A session the server rejects as permanently dead is removed from the store,
    /// so that account then requires sign-in. Fails without touching state when the account
    /// has no usable saved session.
    /// </summary>
    Task<AuthResult> SwitchToAsync(Guid accountId, CancellationToken cancellationToken);

    /// <summary>
    /// Drops the signed-in identity for an account switch, keeping the refresh token in
    /// the session store so the previous account can be restored later: the next launch
    /// restores the new current account, and it stays resumable from its own card.
    /// </summary>
    void Detach();

    /// <summary>Account whose password was proven in this run, if any.</summary>
    Guid? PasswordProvenAccountId => null;
}
