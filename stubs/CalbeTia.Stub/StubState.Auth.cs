// Stand-in for the CalbeTia back end's auth and security API (see Program.cs): MFA challenges, spent refresh tokens, build manifests.
using System.Security.Cryptography;

namespace CalbeTia.Stub;

public sealed partial class StubState
{
    private readonly Dictionary<string, MfaChallenge> _mfaChallenges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> _spentRefreshTokens = new(StringComparer.Ordinal);

    /// <summary>The mods each build's last submitted manifest lists, by build id: relative path → SHA-256.</summary>
    public Dictionary<string, Dictionary<string, string>> BuildManifests { get; } = new(StringComparer.Ordinal);

    /// <summary>Opens a five-minute MFA challenge for a player whose password checked out.</summary>
    public (string Token, DateTimeOffset ExpiresAt) StartMfa(Player player, string deviceName, string clientType)
    {
        lock (Sync)
        {
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddMinutes(5);
            _mfaChallenges[token] = new MfaChallenge(player.Id, deviceName, clientType, expires);
            return (token, expires);
        }
    }

    /// <summary>Checks the code against the challenge (usable once, right or wrong) and signs the player in.</summary>
    public TokenPair? VerifyMfa(string challengeToken, string code, string? deviceName, out string error)
    {
        lock (Sync)
        {
            error = "invalid_mfa_challenge";
            if (!_mfaChallenges.Remove(challengeToken, out MfaChallenge? challenge)
                || challenge.ExpiresAt <= DateTimeOffset.UtcNow
                || FindPlayer(challenge.PlayerId) is not { } player)
            {
                return null;
            }

            error = "invalid_mfa_code";
            return string.Equals(code.Trim(), player.MfaCode, StringComparison.Ordinal)
                ? Issue(player, string.IsNullOrWhiteSpace(deviceName) ? challenge.DeviceName : deviceName, challenge.ClientType)
                : null;
        }
    }

    /// <summary>Rotates a refresh token; one already spent revokes its session (reuse detection).</summary>
    public TokenPair? Rotate(string refreshToken, out string error)
    {
        lock (Sync)
        {
            if (Refresh(refreshToken) is { } tokens)
            {
                _spentRefreshTokens[refreshToken] = tokens.SessionId;
                error = string.Empty;
                return tokens;
            }

            if (_spentRefreshTokens.TryGetValue(refreshToken, out Guid sessionId))
            {
                RevokeSession(sessionId);
                error = "refresh_token_reuse";
            }
            else
            {
                error = "invalid_refresh_token";
            }

            return null;
        }
    }

    private sealed record MfaChallenge(Guid PlayerId, string DeviceName, string ClientType, DateTimeOffset ExpiresAt);
}
