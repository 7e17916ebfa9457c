/*
 * Holds a player session supplied by the launcher and copies it into launch options for Drasl
 * sign-in through authlib-injector. The result record carries either a session or an error code
 * with a message.
 */
namespace SyneNix.Core.Models.Launching;

/// <summary>
/// 启动器提供的 Minecraft 玩家会话。
/// </summary>
/// <param name="PlayerName">账号名。</param>
/// <param name="PlayerUuid">账号 UUID。</param>
/// <param name="AccessToken">Minecraft accessToken。</param>
/// <param name="ClientToken">Minecraft 会话使用的 clientToken。</param>
/// <param name="AuthlibInjectorUrl">authlib-injector API URL。</param>
public sealed record FtMinecraftSession(
    string PlayerName,
    Guid PlayerUuid,
    string AccessToken,
    string ClientToken,
    string AuthlibInjectorUrl)
{
    public string DraslBaseUrl => AuthlibInjectorUrl.EndsWith("/authlib-injector", StringComparison.OrdinalIgnoreCase)
        ? AuthlibInjectorUrl[..^"/authlib-injector".Length]
        : AuthlibInjectorUrl.TrimEnd('/');

    /// <summary>
    /// Returns a copy of the options with the account fields and Drasl settings filled in, and
    /// leaves the passed options unchanged.
    /// </summary>
    public LaunchOptions ApplyTo(LaunchOptions options, string authlibInjectorJarPath)
        => options with
        {
            AccessToken = AccessToken,
            PlayerName = PlayerName,
            PlayerUuid = PlayerUuid,
            AddDraslArguments = true,
            DraslBaseUrl = DraslBaseUrl,
            DraslAuthlibInjectorPath = authlibInjectorJarPath
        };
}

public sealed record FtMinecraftSessionResult(
    bool Success,
    FtMinecraftSession? Session,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static FtMinecraftSessionResult Ok(FtMinecraftSession session) => new(true, session, null, null);

    public static FtMinecraftSessionResult Fail(string code, string message)
        => new(false, null, code, message);
}
