/*
 * Maps an archive entry name to an absolute path inside an extraction root and refuses any name
 * that would resolve outside it. The entry is normalised to forward slashes, and rooted or
 * colon-bearing names are rejected. The combined full path is then checked against the root with
 * GetRelativePath. GetSafeDestination turns a refusal into an InvalidDataException.
 */
namespace SyneNix.Infrastructure.Security.Archives;

public static class ArchivePathGuard
{
    public static bool TryGetSafeDestination(string rootDirectory, string entryFullName, out string destination)
    {
        destination = string.Empty;
        if (string.IsNullOrWhiteSpace(rootDirectory) || string.IsNullOrWhiteSpace(entryFullName))
        {
            return false;
        }

        string normalized = entryFullName.Replace('\\', '/');
        // The colon test rejects drive-relative forms such as "C:x" and any other entry containing
        // a colon.
        if (normalized.StartsWith('/') || normalized.Contains(':') || Path.IsPathRooted(normalized))
        {
            return false;
        }

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        string candidate = Path.GetFullPath(Path.Combine(root, normalized));
        string relative = Path.GetRelativePath(root, candidate);

        // Example: root /data/app with entry "a/../../x" resolves to /data/x, whose relative path
        // "../x" is refused. An entry like "a/.." gives "." and is refused because it names the
        // root itself. A rooted relative path arises when the candidate lies on another drive.
        if (relative == "." || Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            return false;
        }

        destination = candidate;
        return true;
    }

    public static string GetSafeDestination(string rootDirectory, string entryFullName)
    {
        return TryGetSafeDestination(rootDirectory, entryFullName, out string destination)
            ? destination
            : throw new InvalidDataException("Archive entry escapes the extraction directory: " + entryFullName);
    }
}
