/*
 * Reads the launcher's version once from its own assembly, lazily and cached, and exposes it as
 * the raw string, as a System.Version and as a user-agent value.
 */
using System.Reflection;

namespace SyneNix.Core;

public static class LauncherVersion
{
    private static readonly Lazy<string> CurrentValue = new(Read);

    public static string Current => CurrentValue.Value;

    /// <summary>
    /// Drops any prerelease suffix, so "2.2.2-beta.5" becomes Version 2.2.2; text that won't parse
    /// falls back to 0.0.0.
    /// </summary>
    public static Version AsVersion =>
        Version.TryParse(Current.Split('-')[0], out Version? version)
            ? version
            : new Version(0, 0, 0);

    public static string UserAgent => $"SyneNix/{Current}";

    private static string Read()
    {
        Assembly assembly = typeof(LauncherVersion).Assembly;
        string? infoVersion = assembly.GetCustomAttribute<
            AssemblyInformationalVersionAttribute
        >()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(infoVersion))
        {
            // Strips build metadata, so "2.2.1+abc" becomes "2.2.1".
            return infoVersion.Split('+')[0];
        }

        Version? version = assembly.GetName().Version;
        // Build is -1 when unset; it is clamped to 0.
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}
