/*
 * Builds an absolute request URI from a base URL and a relative path, and adds an optional default
 * prefix segment only when neither the base path nor the relative path already has it. Inputs are
 * trimmed and backslashes become slashes. The base gets a trailing slash and the relative path
 * loses its leading slash, so the relative part is appended to the base path instead of replacing
 * its last segment or resetting to the root.
 */
namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

public static class ApiEndpoint
{
    public static Uri Build(string baseUrl, string relativePath, string? defaultPrefix = null)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("API base URL is required.", nameof(baseUrl));
        }

        var normalizedBase = new Uri(EnsureSlash(baseUrl.Trim()), UriKind.Absolute);
        var normalizedRelative = NormalizeRelative(relativePath);
        var normalizedPrefix = NormalizeRelative(defaultPrefix);
        if (!string.IsNullOrWhiteSpace(normalizedPrefix)
            && !PathContainsPrefix(normalizedBase.AbsolutePath, normalizedPrefix)
            && !normalizedRelative.StartsWith(normalizedPrefix + '/', StringComparison.OrdinalIgnoreCase)
            && !normalizedRelative.Equals(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalizedRelative = normalizedPrefix + '/' + normalizedRelative;
        }

        return new Uri(normalizedBase, normalizedRelative);
    }

    private static bool PathContainsPrefix(string basePath, string prefix)
    {
        var normalized = NormalizeRelative(basePath);
        return normalized.Equals(prefix, StringComparison.OrdinalIgnoreCase)
               || normalized.EndsWith('/' + prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeRelative(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace('\\', '/').Trim('/');
    }

    private static string EnsureSlash(string value)
    {
        return value.EndsWith('/') ? value : value + '/';
    }
}
