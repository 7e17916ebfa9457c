/*
 * Installs a zip update package into an install directory, with a backup and a journal so the
 * change can be undone. The public checks (hash, entry paths, announced version, locked files)
 * each open the package on their own and can run before Apply. Apply first copies the install tree
 * into a timestamped backup folder. It then writes a journal naming that folder and the files the
 * package will add, and swaps each entry into place through a temporary sibling file. The journal
 * on disk is the state that Apply, Restore and Rollback share: while it exists, Restore can put
 * the backup back and delete the added files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Updates;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Updater;

public static partial class UpdateInstaller
{
    private const string JournalFile = "update.pending.json";
    private const string NewExtension = ".ft-new";
    private const string RestoreExtension = ".ft-restore";

    public static string JournalPath(string installDir) =>
        Path.Combine(installDir, JournalFile);

    public static bool VerifySha256(string filePath, string expectedSha256)
    {
        // Strips an optional "sha256:" prefix in any case; index 7 is the prefix length, so
        // "SHA256:ab12" becomes "ab12".
        string expected = expectedSha256.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
            ? expectedSha256[7..]
            : expectedSha256;
        using FileStream stream = File.OpenRead(filePath);
        // ToHexString gives uppercase hex, so the case-insensitive compare plus Trim lets a
        // lowercase hash with a trailing newline still match.
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        return actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static void ValidatePackageEntries(string packagePath, string installDir)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Rejects the whole package at the first entry the guard refuses, before anything is
            // extracted.
            if (!ArchivePathGuard.TryGetSafeDestination(installDir, entry.FullName, out _))
            {
                throw new InvalidDataException($"Update package contains path traversal entry: {entry.FullName}");
            }
        }
    }

    public static string? CheckPackageVersion(string packagePath, string installDir, string expectedVersion)
    {
        // Returns null when every check passes, otherwise a readable reason; the announced version
        // must parse first.
        if (!LauncherSemVer.TryParse(expectedVersion, out LauncherSemVer expected))
        {
            return "Update version is not x.y.z or x.y.z-beta.N.";
        }

        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        ZipArchiveEntry? manifest = archive.GetEntry(ReleaseManifestFile);
        // A manifest over 4 MiB is reported as missing, which bounds the JSON parse.
        if (manifest is null || manifest.Length > 4 * 1024 * 1024)
        {
            return "Update package has no release-manifest.json.";
        }

        string? packaged;
        using (Stream stream = manifest.Open())
        {
            packaged = ReadVersion(stream);
        }

        // A null or unparsable packaged version fails here too, and a parsed one must compare
        // exactly equal to the announced one.
        if (!LauncherSemVer.TryParse(packaged, out LauncherSemVer packagedVersion)
            || packagedVersion.CompareTo(expected) != 0)
        {
            return "Update package version does not match the announced version.";
        }

        string installedManifest = Path.Combine(installDir, ReleaseManifestFile);
        // With no installed manifest, or one whose version does not parse, the downgrade check is
        // skipped. Because of <=, an equal version is rejected as well.
        if (File.Exists(installedManifest))
        {
            using FileStream stream = File.OpenRead(installedManifest);
            if (LauncherSemVer.TryParse(ReadVersion(stream), out LauncherSemVer installed)
                && packagedVersion <= installed)
            {
                return "Update package is not newer than the installed version.";
            }
        }

        return null;
    }

    private const string ReleaseManifestFile = "release-manifest.json";

    /// <summary>
    /// Returns the string "version" property of a top-level JSON object. Any other shape, a
    /// non-string value or invalid JSON gives null.
    /// </summary>
    public static string? ReadVersion(Stream stream)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(stream);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("version", out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string? FindLockedFile(string packagePath, string installDir)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        // Entries with an empty Name are directory entries and have no file to test.
        foreach (ZipArchiveEntry entry in archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)))
        {
            string destination = ArchivePathGuard.GetSafeDestination(installDir, entry.FullName);
            if (!File.Exists(destination))
            {
                continue;
            }

            try
            {
                // Opening read-write with FileShare.None fails while another handle is open. The
                // first file that fails is returned relative to installDir, and access denial also
                // counts as locked.
                using var _ = new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Path.GetRelativePath(installDir, destination);
            }
        }

        return null;
    }

    public static void RemoveLeftovers(string installDir)
    {
        // Removes temporary files left by an interrupted Apply or Restore in every subdirectory. A
        // delete that fails is ignored, so a stuck leftover does not stop the caller.
        foreach (string pattern in new[] { "*" + NewExtension, "*" + RestoreExtension })
        {
            foreach (string leftover in Directory.EnumerateFiles(installDir, pattern, SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(leftover);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    public static void Apply(
        string packagePath,
        string installDir,
        string backupRoot,
        string packageSha256,
        Action<string>? afterFileReplaced = null,
        string? version = null)
    {
        Directory.CreateDirectory(installDir);
        RemoveLeftovers(installDir);

        // Millisecond precision gives each run its own backup folder name.
        string backupDirectory = Path.Combine(backupRoot, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(backupDirectory);

        // The whole current tree is copied before any file changes, so Restore has a full copy to
        // return to.
        CopyTree(installDir, backupDirectory);
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        List<ZipArchiveEntry> entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToList();
        // Computed before extraction: destinations that do not exist yet count as added. The
        // backup has no copy of them, so Restore must delete them.
        List<string> added = entries
            .Select(entry => ArchivePathGuard.GetSafeDestination(installDir, entry.FullName))
            .Where(destination => !File.Exists(destination))
            .Select(destination => Path.GetRelativePath(installDir, destination))
            .ToList();
        var journal = new Journal(backupDirectory, packageSha256, DateTimeOffset.UtcNow, added, version);
        // The journal is on disk before the first replacement, so a crash partway through still
        // leaves enough for Rollback.
        WriteJournal(installDir, journal);

        try
        {
            foreach (ZipArchiveEntry entry in entries)
            {
                string destination = ArchivePathGuard.GetSafeDestination(installDir, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Each entry is extracted to a ".ft-new" sibling and then moved over the target,
                // so the target holds either its old content or the complete new file.
                string temporaryDestination = destination + NewExtension;
                entry.ExtractToFile(temporaryDestination, overwrite: true);
                MoveWithRetry(temporaryDestination, destination, 12);
                afterFileReplaced?.Invoke(destination);
            }
        }
        catch
        {
            // Restore uses the journal reread from disk, then the original exception is rethrown
            // to the caller.
            Restore(installDir, ReadJournal(installDir)!);
            throw;
        }

        // The journal is kept after success, stamped with AppliedUtc, so Rollback still works
        // until Restore deletes it.
        WriteJournal(installDir, journal with { AppliedUtc = DateTimeOffset.UtcNow });
        KeepOnlyBackup(backupRoot, backupDirectory);
    }

    public static void KeepOnlyBackup(string backupRoot, string keep)
    {
        if (!Directory.Exists(backupRoot))
        {
            return;
        }

        foreach (string old in Directory.EnumerateDirectories(backupRoot))
        {
            // Paths are compared as full paths, ignoring case. Folders that cannot be deleted are
            // left in place.
            if (!string.Equals(Path.GetFullPath(old), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(old, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns false when no journal exists and true after a restore.
    /// </summary>
    public static bool Rollback(string installDir)
    {
        Journal? journal = ReadJournal(installDir);
        if (journal is null)
        {
            return false;
        }

        Restore(installDir, journal);
        return true;
    }

    public static Journal? ReadJournal(string installDir)
    {
        string path = JournalPath(installDir);
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize(File.ReadAllText(path), UpdaterJson.Default.Journal);
    }

    private static void Restore(string installDir, Journal journal)
    {
        // Added files are deleted first. The backup then overwrites every file that existed before
        // the update.
        foreach (string relative in journal.AddedFiles)
        {
            string path = Path.Combine(installDir, relative);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        foreach (string backup in Directory.EnumerateFiles(journal.BackupDirectory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(journal.BackupDirectory, backup);
            string destination = Path.Combine(installDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Copying to a ".ft-restore" sibling and then moving keeps each destination whole
            // while it is restored.
            string temporaryDestination = destination + RestoreExtension;
            File.Copy(backup, temporaryDestination, overwrite: true);
            MoveWithRetry(temporaryDestination, destination, 12);
        }

        RemoveLeftovers(installDir);
        // The journal is deleted last, so an interrupted Restore can be run again through
        // Rollback.
        File.Delete(JournalPath(installDir));
    }

    private static void WriteJournal(string installDir, Journal journal)
    {
        string path = JournalPath(installDir);
        // Writing to ".tmp" and then moving over the journal means a reader sees either the old or
        // the new journal, never a partial one.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(journal, UpdaterJson.Default.Journal));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static void CopyTree(string source, string target)
    {
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            // Files under the updates directory and the journal itself are left out of the backup,
            // so Restore never copies them back.
            if (relative.StartsWith(UpdateApplication.UpdatesDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || relative.Equals(JournalFile, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Serialized via UpdaterJson. Apply stamps AppliedUtc with a with-expression, and AddedFiles
    /// holds paths relative to the install directory.
    /// </summary>
    public sealed record Journal(
        string BackupDirectory,
        string PackageSha256,
        DateTimeOffset StartedUtc,
        IReadOnlyList<string> AddedFiles,
        string? Version = null,
        DateTimeOffset? AppliedUtc = null,
        int StartAttempts = 0);
}
