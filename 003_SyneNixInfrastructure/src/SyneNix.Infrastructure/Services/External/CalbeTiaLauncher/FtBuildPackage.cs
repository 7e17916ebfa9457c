using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

/// <summary>
/// Turns an extracted content package into the list of files to commit into an instance.
/// <para>
/// An FT build package carries <see cref="ManifestFileName"/> at the root of its tree:
/// <code>
/// {
///   "format": "ft-build/1",
///   "files": [
///     { "path": "mods/example.jar", "sha256": "&lt;64 hex&gt;", "size": 12345 },
///     { "path": "config/example.toml", "source": "defaults/example.toml", "sha256": "&lt;64 hex&gt;" }
///   ]
/// }
/// </code>
/// <c>path</c> is where the file goes, relative to the instance folder; <c>source</c> is the file
/// inside the package (the same as <c>path</c> when left out); <c>sha256</c> is required and must
/// match the packaged file; <c>size</c> is optional. The manifest itself is not installed. Files of
/// the package that the manifest does not name (companion artifacts, for one) are installed at
/// their place in the tree, as for a package without a manifest.
/// </para>
/// <para>
/// The files a manifest names become the instance's managed files: their hashes are kept in the
/// content's install record. On the next install, a managed file of the previous version that the
/// new version no longer writes is removed, but only while it still has the recorded hash; a file
/// the player has changed stays where it is.
/// </para>
/// </summary>
public static class FtBuildPackage
{
    public const string ManifestFileName = ".ft-build.json";
    public const string ManifestFormat = "ft-build/1";

    private const long MaxManifestBytes = 8L * 1024 * 1024;
    private const long MaxRecordBytes = 16L * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Staged files are looked up by their path in the tree, which is as case-sensitive as the
    // file system that holds it. Instance targets are compared ignoring case everywhere (as
    // ContentCommitTransaction does), so two targets Windows would fold into one never pass.
    private static readonly StringComparer TreeComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>What to commit: the files to write (target relative to the instance, staged source),
    /// the managed files with their SHA-256 for the install record (null without a manifest), and the
    /// stale managed files of the previous version to remove (null when no record names any).</summary>
    public sealed record Plan(
        IReadOnlyList<(string Target, string Source)> Writes,
        IReadOnlyDictionary<string, string>? ManagedFiles,
        IReadOnlyList<string>? Removals);

    /// <summary>
    /// Builds the commit plan for the package extracted into <paramref name="tree"/>.
    /// </summary>
    /// <param name="tree">The extracted package.</param>
    /// <param name="instanceRoot">The instance folder every target must stay inside.</param>
    /// <param name="recordPath">Full path of this content's install record, written by the previous install.</param>
    /// <param name="plannedFiles">Every file of the tree, with its tree-relative path as the target.</param>
    /// <exception cref="InvalidDataException">The manifest is malformed, names a path outside the
    /// instance, or does not match the files of the package.</exception>
    /// <exception cref="JsonException">The manifest is not valid JSON.</exception>
    public static Plan Prepare(
        string tree,
        string instanceRoot,
        string recordPath,
        IReadOnlyList<(string Target, string Source)> plannedFiles)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tree);
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(recordPath);
        ArgumentNullException.ThrowIfNull(plannedFiles);

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instanceRoot));
        var packageRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(tree));
        var reserved = ReservedPaths(root, packageRoot, Path.GetFullPath(recordPath));

        // Staged files are keyed by their forward-slash path in the tree. On a key collision,
        // TryAdd keeps the first file.
        var staged = new Dictionary<string, (string Target, string Source)>(TreeComparer);
        foreach (var file in plannedFiles)
        {
            staged.TryAdd(Key(Path.GetRelativePath(packageRoot, Path.GetFullPath(file.Source))), file);
        }

        if (!staged.TryGetValue(ManifestFileName, out var manifestFile))
        {
            // Without a manifest, every tree file is written where it sits and no managed files
            // are recorded. Files managed by an earlier version can still be removed as stale.
            var plainTargets = plannedFiles.Select(file => Key(file.Target))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new Plan(plannedFiles.ToArray(), null, StaleFiles(root, recordPath, reserved, plainTargets));
        }

        var manifest = ReadManifest(manifestFile.Source);
        var writes = new List<(string Target, string Source)>();
        var managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Seeding the manifest name here keeps the manifest itself from being installed.
        var consumed = new HashSet<string>(TreeComparer) { ManifestFileName };
        var hashes = new Dictionary<string, string>(TreeComparer);
        foreach (var entry in manifest.Files!)
        {
            if (entry is null)
            {
                throw Invalid("a file entry is null.");
            }

            var target = ResolveTarget(root, entry.Path, reserved);
            // The source defaults to the path. ResolveTarget has already rejected a missing path,
            // so it is non-null here.
            var sourceKey = ResolveSource(packageRoot, entry.Source ?? entry.Path!);
            if (TreeComparer.Equals(sourceKey, ManifestFileName))
            {
                throw Invalid($"'{entry.Path}' names the manifest itself as its source.");
            }

            if (!staged.TryGetValue(sourceKey, out var file))
            {
                throw Invalid($"'{entry.Path}' is listed, but the package has no file '{sourceKey}'.");
            }

            var expected = NormalizeHash(entry.Sha256)
                ?? throw Invalid($"'{entry.Path}' has no valid SHA-256.");
            // Size is optional, but a negative size is rejected.
            if (entry.Size is { } size && (size < 0 || new FileInfo(file.Source).Length != size))
            {
                throw Invalid($"the size of '{sourceKey}' does not match the manifest.");
            }

            // Hashes are cached per source, so several targets built from one packaged file hash
            // it once.
            if (!hashes.TryGetValue(sourceKey, out var actual))
            {
                actual = Sha256Of(file.Source);
                hashes[sourceKey] = actual;
            }

            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                throw Invalid($"the SHA-256 of '{sourceKey}' does not match the manifest.");
            }

            // Targets are keyed ignoring case, so "Mods/A.jar" and "mods/a.jar" count as the same
            // file listed twice.
            if (!managed.TryAdd(Key(target), expected))
            {
                throw Invalid($"'{entry.Path}' is listed twice.");
            }

            writes.Add((target, file.Source));
            consumed.Add(sourceKey);
        }

        if (writes.Count == 0)
        {
            throw Invalid("the manifest lists no files.");
        }

        // Files the manifest does not use are installed at their place in the tree. A source
        // already consumed by a listed entry is not written again at its own path. An unlisted
        // file whose path equals a listed target is rejected as a conflict.
        foreach (var file in plannedFiles)
        {
            var key = Key(Path.GetRelativePath(packageRoot, Path.GetFullPath(file.Source)));
            if (!consumed.Add(key))
            {
                continue;
            }

            if (managed.ContainsKey(Key(file.Target)))
            {
                throw Invalid($"'{Key(file.Target)}' is both a packaged file and the target of a listed file.");
            }

            writes.Add(file);
        }

        var targets = writes.Select(file => Key(file.Target)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new Plan(writes, managed, StaleFiles(root, recordPath, reserved, targets));
    }

    private static Manifest ReadManifest(string path)
    {
        // The size is checked before parsing, so an oversized manifest is never read into memory.
        if (new FileInfo(path).Length > MaxManifestBytes)
        {
            throw Invalid($"the manifest is larger than {MaxManifestBytes / (1024 * 1024)} MB.");
        }

        Manifest? manifest;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            manifest = JsonSerializer.Deserialize<Manifest>(stream, Json);
        }

        if (manifest is null)
        {
            throw Invalid("the manifest is empty.");
        }

        if (!string.Equals(manifest.Format, ManifestFormat, StringComparison.Ordinal))
        {
            throw Invalid($"the format is '{manifest.Format}', expected '{ManifestFormat}'.");
        }

        if (manifest.Files is null)
        {
            throw Invalid("the manifest has no 'files' list.");
        }

        return manifest;
    }

    /// <summary>The target as a path relative to the instance (platform separators, as the tree's
    /// own targets are), once it is known to stay inside the instance and outside its private folders.</summary>
    private static string ResolveTarget(string root, string? path, IReadOnlyList<string> reserved)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw Invalid("a file entry has no path.");
        }

        var normalized = path.Replace('\\', '/');
        if (normalized.EndsWith('/') || !ArchivePathGuard.TryGetSafeDestination(root, normalized, out var destination))
        {
            throw Invalid($"'{path}' is not a file path inside the instance folder.");
        }

        // A second, independent check that the target stays inside the instance.
        var full = InstanceRootGuard.SafeChildPath(root, Path.GetRelativePath(root, destination));
        if (IsReserved(full, reserved))
        {
            throw Invalid($"'{path}' points into a folder the launcher keeps for itself.");
        }

        return Path.GetRelativePath(root, full);
    }

    /// <summary>The source as a key of the staged files: its forward-slash path inside the tree.</summary>
    private static string ResolveSource(string packageRoot, string source)
    {
        var normalized = source.Replace('\\', '/');
        if (normalized.EndsWith('/') || !ArchivePathGuard.TryGetSafeDestination(packageRoot, normalized, out var full))
        {
            throw Invalid($"'{source}' is not a file path inside the package.");
        }

        return Key(Path.GetRelativePath(packageRoot, full));
    }

    /// <summary>
    /// The managed files of the previous version that this install no longer writes and that still
    /// hold the content the launcher put there. Null when the record names no managed files.
    /// </summary>
    private static IReadOnlyList<string>? StaleFiles(
        string root,
        string recordPath,
        IReadOnlyList<string> reserved,
        IReadOnlySet<string> newTargets)
    {
        // A null result means no record names managed files, which differs from an empty list of
        // removals.
        var previous = ReadPreviousManagedFiles(recordPath);
        if (previous is null)
        {
            return null;
        }

        var removals = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (target, hash) in previous)
        {
            if (string.IsNullOrWhiteSpace(target) || NormalizeHash(hash) is not { } expected)
            {
                continue;
            }

            // The record is a file in the instance folder, so whatever it says is checked again
            // like any untrusted path: an entry that escapes or aims at a private folder is skipped.
            var normalized = target.Replace('\\', '/');
            if (normalized.EndsWith('/') || !ArchivePathGuard.TryGetSafeDestination(root, normalized, out var destination))
            {
                continue;
            }

            string full;
            try
            {
                full = InstanceRootGuard.SafeChildPath(root, Path.GetRelativePath(root, destination));
            }
            catch (InvalidDataException)
            {
                continue;
            }

            var relative = Path.GetRelativePath(root, full);
            // A file is skipped when this version writes it again, when it was already seen, when
            // it sits in a reserved folder, when it no longer exists, or when it is reached
            // through a link.
            if (newTargets.Contains(Key(relative)) || !seen.Add(Key(relative)) || IsReserved(full, reserved)
                || !File.Exists(full) || HasLinkBelowRoot(root, full))
            {
                continue;
            }

            string actual;
            try
            {
                actual = Sha256Of(full);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be read cannot be shown to be unchanged: it stays.
                continue;
            }

            // Only a file whose hash still matches the record is removed, so a file the player
            // changed stays.
            if (string.Equals(actual, expected, StringComparison.Ordinal))
            {
                removals.Add(relative);
            }
        }

        return removals;
    }

    /// <summary>The <c>managedFiles</c> of the previous install record. A missing, unreadable or
    /// damaged record removes nothing, as <c>InstalledModsLedger.Read</c> treats its ledger.</summary>
    private static IReadOnlyDictionary<string, string?>? ReadPreviousManagedFiles(string recordPath)
    {
        try
        {
            var info = new FileInfo(recordPath);
            // A record that is itself a link is not read, so nothing is removed on its say.
            if (!info.Exists || info.Length > MaxRecordBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }

            using var stream = new FileStream(
                recordPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<PreviousRecord>(stream, Json)?.ManagedFiles;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The top-level folders under the instance that hold the staging tree and the install
    /// records: no content file may be written there, nor removed from there.</summary>
    private static IReadOnlyList<string> ReservedPaths(string root, string packageRoot, string recordPath)
    {
        var reserved = new List<string>();
        foreach (var path in new[] { packageRoot, recordPath })
        {
            var relative = Path.GetRelativePath(root, path);
            // A path equal to the root, or one outside it, reserves nothing.
            if (relative == "." || Path.IsPathRooted(relative) || relative == ".."
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            {
                continue;
            }

            // Only the first segment is reserved. Example: a tree at ".ft-staging/<id>/tree"
            // reserves "<root>/.ft-staging", and a record at ".ft-content/x.json" reserves
            // "<root>/.ft-content".
            var top = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            reserved.Add(Path.Combine(root, top));
        }

        return reserved;
    }

    /// <summary>
    /// Matches the folder itself or anything below it, ignoring case.
    /// </summary>
    private static bool IsReserved(string full, IReadOnlyList<string> reserved)
        => reserved.Any(folder =>
            string.Equals(full, folder, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(folder + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the file or a folder between it and the instance root is a link or
    /// junction, or cannot be inspected: the launcher never follows those to remove anything.</summary>
    private static bool HasLinkBelowRoot(string root, string full)
    {
        try
        {
            // Walks up from the file to the root, leaving the root itself unchecked. A null parent
            // falls back to the root, which ends the loop.
            for (var current = full;
                 current.Length > root.Length && !string.Equals(current, root, StringComparison.OrdinalIgnoreCase);
                 current = Path.GetDirectoryName(current) ?? root)
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A path that cannot be inspected counts as a link, so nothing is removed through it.
            return true;
        }
    }

    private static string Sha256Of(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Lowercase hex matches NormalizeHash's output, so the ordinal comparisons hold.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string? NormalizeHash(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;

    /// <summary>
    /// Only swaps separators and never folds case. Each comparer decides case on its own.
    /// </summary>
    private static string Key(string relative) => relative.Replace('\\', '/');

    private static InvalidDataException Invalid(string message) => new(ManifestFileName + ": " + message);

    private sealed record Manifest(string? Format, IReadOnlyList<ManifestFile?>? Files);

    private sealed record ManifestFile(string? Path, string? Source, string? Sha256, long? Size);

    private sealed record PreviousRecord(IReadOnlyDictionary<string, string?>? ManagedFiles);
}
