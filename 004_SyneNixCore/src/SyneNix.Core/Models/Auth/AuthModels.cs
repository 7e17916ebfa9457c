/*
 * Immutable records for launcher accounts, sign-in requests and issued sessions, each tagged with
 * the AuthProviderKind involved.
 */
using SyneNix.Core.Auth;

namespace SyneNix.Core.Models.Auth;

public sealed record LauncherAccount(Guid Id, string DisplayName, AuthProviderKind Provider, string ExternalSubject, DateTimeOffset CreatedAt);
/// <summary>
/// Password defaults to empty and Extra to null, so a request that only needs a login can omit
/// both.
/// </summary>
public sealed record AuthRequest(AuthProviderKind Provider, string Login, string Password = "", IReadOnlyDictionary<string, string>? Extra = null);
public sealed record UserSession(Guid AccountId, string DisplayName, AuthProviderKind Provider, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, IReadOnlyList<string> Roles);
