/*
 * Resolves one data root and builds every launcher file and folder path from it by joining a fixed
 * name onto Root. The derived paths are recomputed on each access, and nothing here creates them
 * on disk. Root comes from the constructor argument, then the FT_LAUNCHER_DATA_ROOT environment
 * variable, then a per-platform base folder with "CalbeTia/SyneNix" appended.
 */
namespace SyneNix.Infrastructure.Persistence.Storage;

public sealed class AppPaths
{
    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string AccountsFile => Path.Combine(Root, "accounts.json");
    public string ModGroupsFile => Path.Combine(Root, "mod-groups.json");
    public string LocalServersFile => Path.Combine(Root, "local-servers.json");
    public string FavoriteServersFile => Path.Combine(Root, "favorite-servers.json");
    public string InstancesFile => Path.Combine(Root, "instances.json");
    public string DownloadsFile => Path.Combine(Root, "downloads.json");
    public string ManagedJavaFile => Path.Combine(Root, "managed-java.json");
    public string ManifestsDirectory => Path.Combine(Root, "manifests");
    public string GameDirectory => Path.Combine(Root, "game");
    public string DownloadsDirectory => Path.Combine(Root, "downloads");
    public string LogsDirectory => Path.Combine(Root, "logs");
    public string InstancesDirectory => Path.Combine(Root, "instances");
    public string ServerDirectory => Path.Combine(Root, "servers");
    public string ManagedJavaDirectory => Path.Combine(Root, "java");

    public AppPaths(string? root = null)
    {
        var environmentRoot = Environment.GetEnvironmentVariable("FT_LAUNCHER_DATA_ROOT");
        // A non-blank argument wins and is kept as given, so it may stay relative. Only the
        // environment value is passed through GetFullPath. For example, no argument and
        // FT_LAUNCHER_DATA_ROOT="data" run from /opt/app gives /opt/app/data.
        Root = string.IsNullOrWhiteSpace(root)
            ? string.IsNullOrWhiteSpace(environmentRoot)
                ? Path.Combine(GetBaseDirectory(), "CalbeTia", "SyneNix")
                : Path.GetFullPath(environmentRoot)
            : root;
    }

    private static string GetBaseDirectory()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // On non-Windows, XDG_DATA_HOME is returned as-is, without checking that it is absolute.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (!string.IsNullOrWhiteSpace(xdg))
            return xdg;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no home folder the base becomes ".", so Root is resolved against the current
        // working directory.
        return string.IsNullOrWhiteSpace(home) ? "." : Path.Combine(home, ".local", "share");
    }
}
