/*
 * Declares the asynchronous backend calls the launcher makes. These cover login, MFA verification
 * with a challenge token, token refresh and logout. They also fetch recommendations, friend groups
 * and per-build mod policy, and submit build manifests.
 */
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Friends;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

/// <summary>Typed client for the CalbeTia backend consumed by the desktop launcher.</summary>
public interface IFtApiClient
{
    Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken);
    Task<AuthResult> VerifyMfaAsync(string challengeToken, string code, string? loginHint, CancellationToken cancellationToken);
    Task<AuthResult> RefreshAsync(string refreshToken, string? loginHint, CancellationToken cancellationToken);
    /// <summary>
    /// Takes only an access token and reports a bool rather than an AuthResult.
    /// </summary>
    Task<bool> LogoutAsync(string accessToken, CancellationToken cancellationToken);
    Task<IReadOnlyList<RecommendationGroup>> GetRecommendationsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<FriendGroup>> GetFriendGroupsAsync(CancellationToken cancellationToken);
    Task<ModPolicy> GetModPolicyAsync(string buildId, CancellationToken cancellationToken);
    Task SubmitBuildManifestAsync(BuildManifest manifest, CancellationToken cancellationToken);
}
