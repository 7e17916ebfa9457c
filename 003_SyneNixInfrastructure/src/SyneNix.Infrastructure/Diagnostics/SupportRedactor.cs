using System.Text.RegularExpressions;

namespace SyneNix.Infrastructure.Diagnostics;

/// <summary>
/// Removes what identifies the player from text that leaves the computer: tokens, e-mail addresses
/// and the operating-system user name (also inside home-folder paths).
/// </summary>
public static partial class SupportRedactor
{
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        text = TokenArgument().Replace(text, match => match.Groups[1].Value + "<redacted>");
        text = BearerToken().Replace(text, "Bearer <redacted>");
        text = Jwt().Replace(text, "<redacted-token>");
        text = Email().Replace(text, "<email>");
        text = HomePath().Replace(text, match => match.Groups[1].Value + "<user>");
        string user = Environment.UserName;
        if (user.Length >= 3)
        {
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(user) + @"(?![\p{L}\p{N}])", "<user>", RegexOptions.IgnoreCase);
        }

        return text;
    }

    [GeneratedRegex(@"((?:--|""|\b)(?:accessToken|refreshToken|access_token|refresh_token|clientToken|session|password|ticket)[""]?\s*[:= ]\s*[""]?)[^\s"",&]+", RegexOptions.IgnoreCase)]
    private static partial Regex TokenArgument();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase)]
    private static partial Regex BearerToken();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*")]
    private static partial Regex Jwt();

    [GeneratedRegex(@"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}.-]+\.\p{L}{2,}")]
    private static partial Regex Email();

    [GeneratedRegex(@"((?:[A-Za-z]:)?[\\/](?:Users|home|Documents and Settings)[\\/])[^\\/\r\n""']+", RegexOptions.IgnoreCase)]
    private static partial Regex HomePath();
}
