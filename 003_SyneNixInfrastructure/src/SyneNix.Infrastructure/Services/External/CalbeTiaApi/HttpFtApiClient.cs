/*
 * Implements the FT API client over an injected HttpClient, using JSON bodies and fixed relative
 * routes. Only password login, recommendations, friend groups, mod policy and manifest submission
 * reach the server. MFA verification, refresh and logout complete at once with a failure result or
 * false. Errors surface differently by method: login turns a non-success status into a failure
 * result, the GET helpers throw on a non-success status, and manifest submission throws through
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Friends;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

public sealed class HttpFtApiClient : IFtApiClient
{
    private readonly HttpClient _httpClient;

    public HttpFtApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken)
    {
        // The leading slash makes the route resolve from the host root, so any path segment in the
        // HttpClient base address is not kept.
        var response = await _httpClient.PostAsJsonAsync("/api/v1/auth/login", new { login, password }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return AuthResult.Failure("FT_AUTH_HTTP_ERROR", $"FT API returned HTTP {(int)response.StatusCode}");
        }

        // A body that deserializes to JSON null yields the empty-response failure instead of an
        // exception.
        var session = await response.Content.ReadFromJsonAsync<UserSession>(cancellationToken: cancellationToken);
        return session is null
            ? AuthResult.Failure("FT_AUTH_EMPTY_RESPONSE", "FT API returned empty auth response.")
            : AuthResult.Success(session);
    }

    public Task<AuthResult> VerifyMfaAsync(string challengeToken, string code, string? loginHint, CancellationToken cancellationToken)
    {
        return Task.FromResult(AuthResult.Failure("FT_AUTH_MFA_UNSUPPORTED", "Legacy FT API client does not support MFA verify."));
    }

    public Task<AuthResult> RefreshAsync(string refreshToken, string? loginHint, CancellationToken cancellationToken)
    {
        return Task.FromResult(AuthResult.Failure("FT_AUTH_REFRESH_UNSUPPORTED", "Legacy FT API client does not support refresh."));
    }

    public Task<bool> LogoutAsync(string accessToken, CancellationToken cancellationToken)
    {
        return Task.FromResult(false);
    }

    public async Task<IReadOnlyList<RecommendationGroup>> GetRecommendationsAsync(CancellationToken cancellationToken)
    {
        var result = await _httpClient.GetFromJsonAsync<IReadOnlyList<RecommendationGroup>>("/api/v1/catalog/recommendations", cancellationToken);
        return result ?? Array.Empty<RecommendationGroup>();
    }

    public async Task<IReadOnlyList<FriendGroup>> GetFriendGroupsAsync(CancellationToken cancellationToken)
    {
        var result = await _httpClient.GetFromJsonAsync<IReadOnlyList<FriendGroup>>("/api/v1/friends/groups", cancellationToken);
        return result ?? Array.Empty<FriendGroup>();
    }

    public async Task<ModPolicy> GetModPolicyAsync(string buildId, CancellationToken cancellationToken)
    {
        // The build id is escaped so that slashes or spaces stay inside one path segment. A null
        // body falls back to a policy named "empty", stamped with the current UTC time, with empty
        // collections and a final true flag.
        return await _httpClient.GetFromJsonAsync<ModPolicy>($"/api/v1/security/mod-policy/{Uri.EscapeDataString(buildId)}", cancellationToken)
               ?? new ModPolicy("empty", DateTimeOffset.UtcNow, new Dictionary<string, string>(), new HashSet<string>(), Array.Empty<string>(), true);
    }

    public async Task SubmitBuildManifestAsync(BuildManifest manifest, CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/v1/security/build-manifest", manifest, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
