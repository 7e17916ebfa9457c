// Stand-in for the CalbeTia back end's auth and security API (SettingsFtApiClient): sign-in, MFA, refresh, logout, mod policy.
namespace CalbeTia.Stub;

public static class AuthEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/login", Login);
        app.MapPost("/api/v1/auth/mfa/verify", VerifyMfa);
        app.MapPost("/api/v1/auth/refresh", Refresh);
        app.MapPost("/api/v1/auth/logout", Logout);
        app.MapGet("/api/v1/security/mod-policy/{buildId}", ModPolicy);
        app.MapPost("/api/v1/security/build-manifest", SubmitManifest);
    }

    /// <summary>An error in the flat shape the launcher's FtApiProblem reads.</summary>
    public static IResult Problem(int status, string code, string title) =>
        Results.Json(new { status, code, title }, StubState.Json, "application/problem+json", status);

    private static IResult Login(StubState state, LoginBody body)
    {
        Player? player;
        lock (state.Sync)
        {
            player = state.Players.FirstOrDefault(item => string.Equals(item.Login, body.Login?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        if (player is null || !string.Equals(player.Password, body.Password, StringComparison.Ordinal))
        {
            return Problem(401, "invalid_credentials", "Invalid login or password.");
        }

        if (!player.Active)
        {
            return Problem(401, "player_inactive", "The account is inactive.");
        }

        string device = body.DeviceName ?? "unknown";
        string client = body.ClientType ?? "unknown";
        if (player.MfaCode is not null)
        {
            (string token, DateTimeOffset expires) = state.StartMfa(player, device, client);
            return Results.Json(new { mfaRequired = true, mfaChallengeToken = token, mfaExpiresAt = expires, mfaMethods = new[] { "totp" } }, StubState.Json);
        }

        return Tokens(state.Issue(player, device, client));
    }

    private static IResult VerifyMfa(StubState state, MfaVerifyBody body)
    {
        TokenPair? tokens = state.VerifyMfa(body.ChallengeToken ?? string.Empty, body.Code ?? string.Empty, body.DeviceName, out string error);
        return tokens is null
            ? Problem(401, error, error == "invalid_mfa_code" ? "Invalid MFA code." : "The MFA challenge is unknown or expired.")
            : Tokens(tokens);
    }

    private static IResult Refresh(StubState state, RefreshBody body)
    {
        TokenPair? tokens = state.Rotate(body.RefreshToken ?? string.Empty, out string error);
        return tokens is null ? Problem(401, error, "The refresh token is not valid.") : Tokens(tokens);
    }

    private static IResult Logout(StubState state, HttpRequest request)
    {
        if (state.CallerSession(request) is not { } session)
        {
            return Problem(401, "unauthorized", "Sign in required.");
        }

        state.RevokeSession(session);
        return Results.NoContent();
    }

    /// <summary>A build's policy: once its manifest is in, only the listed mods. No <c>deniedSha256</c>: the client's
    /// <c>IReadOnlySet&lt;string&gt;</c> cannot be read from JSON, so any value for it fails the whole answer.</summary>
    private static IResult ModPolicy(StubState state, string buildId)
    {
        lock (state.Sync)
        {
            Dictionary<string, string>? allowed = state.BuildManifests.GetValueOrDefault(buildId);
            return Results.Json(new
            {
                policyId = allowed is null ? "open" : "build-" + buildId,
                issuedAtUtc = DateTimeOffset.UtcNow,
                allowedSha256ByPath = allowed ?? [],
                deniedNameFragments = Array.Empty<string>(),
                blockUnknownMods = allowed is not null,
            }, StubState.Json);
        }
    }

    private static IResult SubmitManifest(StubState state, ManifestBody body)
    {
        List<ManifestMod> mods = body.Mods ?? [];
        if (string.IsNullOrWhiteSpace(body.BuildId)
            || mods.Any(mod => string.IsNullOrWhiteSpace(mod.RelativePath) || mod.Sha256 is not { Length: 64 } || !mod.Sha256.All(char.IsAsciiHexDigit)))
        {
            return Problem(400, "invalid_content", "The manifest needs a build id and a SHA-256 for every mod.");
        }

        lock (state.Sync)
        {
            state.BuildManifests[body.BuildId] = mods
                .DistinctBy(mod => mod.RelativePath, StringComparer.Ordinal)
                .ToDictionary(mod => mod.RelativePath!, mod => mod.Sha256!.ToLowerInvariant(), StringComparer.Ordinal);
        }

        return Results.NoContent();
    }

    private static IResult Tokens(TokenPair tokens) => Results.Json(new
    {
        accessToken = tokens.AccessToken,
        refreshToken = tokens.RefreshToken,
        tokenType = "Bearer",
        expiresIn = tokens.ExpiresIn,
        sessionId = tokens.SessionId,
        mfaRequired = false,
    }, StubState.Json);

    private sealed record LoginBody(string? Login, string? Password, string? DeviceName, string? ClientType);

    private sealed record MfaVerifyBody(string? ChallengeToken, string? Code, string? DeviceName);

    private sealed record RefreshBody(string? RefreshToken, string? DeviceName, string? ClientType);

    private sealed record ManifestBody(string? BuildId, List<ManifestMod>? Mods);

    private sealed record ManifestMod(string? RelativePath, string? Sha256);
}
