/*
 * Records passed between authentication and launch code. AuthResult's factories fix the field
 * combinations: Success carries a session, Failure carries a code and a message, and MfaRequired
 * carries a challenge.
 */
namespace SyneNix.Core.Models.Auth;

public sealed record AuthMfaChallenge(
    string ChallengeToken,
    DateTimeOffset? ExpiresAt,
    IReadOnlyList<string> Methods);

public sealed record AuthResult(
    bool IsAuthenticated,
    UserSession? Session,
    string? ErrorCode,
    string? ErrorMessage,
    AuthMfaChallenge? MfaChallenge = null)
{
    public static AuthResult Success(UserSession session) => new(true, session, null, null);
    public static AuthResult Failure(string code, string message) => new(false, null, code, message);

    /// <summary>
    /// MFA reports IsAuthenticated as false with a fixed code, so a caller that checks only that
    /// flag treats it as a failure unless it reads MfaChallenge.
    /// </summary>
    public static AuthResult MfaRequired(AuthMfaChallenge challenge, string message) =>
        new(false, null, "FT_AUTH_MFA_REQUIRED", message, challenge);
}

public sealed record AccountLaunchSettings(
    Guid AccountId,
    bool AddDraslJvmArguments,
    string? DraslBaseUrl,
    string? AuthlibInjectorPath,
    string? PreferredJavaPath,
    string? ExtraJvmArguments);

/// <summary>
/// Only whether a refresh token exists is recorded, not the token itself.
/// </summary>
public sealed record StoredAuthSession(
    Guid AccountId,
    SyneNix.Core.Auth.AuthProviderKind Provider,
    string DisplayName,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset UpdatedAtUtc,
    bool HasRefreshToken,
    IReadOnlyList<string> Roles);
