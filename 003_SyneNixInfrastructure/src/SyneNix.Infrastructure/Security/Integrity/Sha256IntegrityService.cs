/*
 * Builds a SHA-256 manifest of every jar in a build's mods folder, saves and loads it as JSON, and
 * later compares the folder on disk against it and against a ModPolicy. Scan supplies the same
 * sorted entries to both CreateManifestAsync and ValidateAsync. RelativePath gives them the shared
 * '/'-separated key, and HashAsync the lowercase hex. The folder is not a manifest field, so the
 * static ModsDirectories table carries it from CreateManifestAsync or LoadManifestAsync to
 * SaveManifestAsync and ValidateAsync. ValidateAsync therefore needs a manifest instance that went
 * through one of those two first.
 */
using System.IO.Enumeration;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Services.Builds;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Security.Integrity;

/// <summary>
/// SHA-256 manifests of a build's <c>mods</c> folder (every <c>*.jar</c>, subfolders included, paths relative to the
/// folder with <c>/</c>), and their check against the disk and a <see cref="ModPolicy"/>. Links are never followed:
/// the manifest leaves them out and the check blocks them.
/// </summary>
/// <remarks>
/// <see cref="BuildManifest"/> does not say which folder it describes, so the folder is remembered for each manifest
/// instance created or loaded here, and written into the saved file beside the manifest's own fields.
/// </remarks>
public sealed class Sha256IntegrityService : IIntegrityService
{
    /// <summary>
    /// Stored in the same JSON object as the manifest's own fields, so it must not clash with any
    /// of their serialized names.
    /// </summary>
    private const string ModsDirectoryProperty = "modsDirectory";

    /// <summary>
    /// Keyed by object identity, not by field equality: any other manifest instance, even one with
    /// equal fields, has no folder here. An entry goes away with its manifest once nothing else
    /// holds it.
    /// </summary>
    private static readonly ConditionalWeakTable<BuildManifest, string> ModsDirectories = new();

    public async Task<BuildManifest> CreateManifestAsync(
        string buildId,
        string minecraftVersion,
        string loader,
        string modsDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(buildId);
        // A relative path is resolved against the current directory, so the folder remembered for
        // the manifest keeps meaning the same place later, and RelativePath always works from a
        // full path.
        modsDirectory = Path.GetFullPath(modsDirectory);
        var mods = new List<ModFileHash>();
        // Directory links come back from Scan as DirectoryInfo and fall out with OfType, and file
        // links are dropped by the attribute test, so only plain jar files are hashed.
        foreach (var file in Scan(modsDirectory).OfType<FileInfo>().Where(file => !IsLink(file.Attributes)))
        {
            mods.Add(new ModFileHash(
                RelativePath(modsDirectory, file),
                file.Name,
                file.Length,
                await HashAsync(file, cancellationToken),
                file.LastWriteTimeUtc));
        }

        var manifest = new BuildManifest(
            BuildManifest.CurrentManifestVersion,
            buildId,
            minecraftVersion,
            loader,
            DateTimeOffset.UtcNow,
            mods,
            Signature: string.Empty);
        // Ties the absolute folder to this very instance; SaveManifestAsync and ValidateAsync look
        // it up by the same reference.
        ModsDirectories.AddOrUpdate(manifest, modsDirectory);
        return manifest;
    }

    public async Task SaveManifestAsync(
        BuildManifest manifest,
        string filePath,
        CancellationToken cancellationToken)
    {
        // Serialized with the web defaults into a mutable object, so the folder can be added
        // beside the manifest's fields before writing.
        var json = JsonSerializer.SerializeToNode(manifest, JsonSerializerOptions.Web)!.AsObject();
        // A manifest built elsewhere has no folder and is saved without the property; after
        // loading it back, ValidateAsync cannot run on it.
        if (ModsDirectories.TryGetValue(manifest, out var modsDirectory))
        {
            json[ModsDirectoryProperty] = modsDirectory;
        }

        await JsonFileStore.WriteAsync(filePath, json, cancellationToken);
    }

    public async Task<BuildManifest> LoadManifestAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        // A null read result is treated as a missing file.
        var json = await JsonFileStore.ReadAsync<JsonObject>(filePath, cancellationToken)
            ?? throw new FileNotFoundException("The build manifest does not exist.", filePath);
        var manifest = json.Deserialize<BuildManifest>(JsonSerializerOptions.Web);
        // Mods and BuildId are checked here because deserialization alone can leave them null, for
        // example when the JSON is some other object.
        if (manifest is not { Mods: not null, BuildId: not null })
        {
            throw new InvalidDataException($"'{filePath}' is not a build manifest.");
        }

        // Only a string value is taken; a missing or non-string property leaves the manifest
        // without a folder, and ValidateAsync then throws for it.
        if (json[ModsDirectoryProperty] is JsonValue value && value.TryGetValue(out string? modsDirectory))
        {
            ModsDirectories.AddOrUpdate(manifest, modsDirectory);
        }

        return manifest;
    }

    public async Task<ModValidationResult> ValidateAsync(
        BuildManifest manifest,
        ModPolicy policy,
        CancellationToken cancellationToken)
    {
        if (!ModsDirectories.TryGetValue(manifest, out var modsDirectory))
        {
            throw new InvalidOperationException(
                "The manifest was not created or loaded by this service, so its mods folder is unknown.");
        }

        // Duplicate paths keep their first entry, so ToDictionary cannot throw. Each path found on
        // disk is removed as it is checked, and whatever remains at the end is listed in the
        // manifest but absent from the disk.
        var expected = manifest.Mods
            .DistinctBy(mod => mod.RelativePath, StringComparer.Ordinal)
            .ToDictionary(mod => mod.RelativePath, StringComparer.Ordinal);
        var issues = new List<ModValidationIssue>();
        void Block(string code, string message, string path) =>
            issues.Add(new ModValidationIssue(ModValidationSeverity.Blocked, code, message, path));

        // Entries arrive sorted by full path, so issues come in a fixed order. One file can
        // collect several blocking issues, because the manifest, the hash deny list, the name
        // fragments and the allow list are each checked on their own.
        foreach (var entry in Scan(modsDirectory))
        {
            var path = RelativePath(modsDirectory, entry);
            if (IsLink(entry.Attributes))
            {
                Block("MOD_LINK", Loc.F("В папке модов ссылка, лаунчер её не проверяет: {0}.", path), path);
                // Removed from the expected set so that a link standing where a manifest mod was
                // is reported only as a link, not also as missing.
                expected.Remove(path);
                continue;
            }

            // Scan yields only links and non-directory jar entries, and links were handled above,
            // so this cast holds.
            var hash = await HashAsync((FileInfo)entry, cancellationToken);
            // Remove both fetches the manifest entry and marks the path as seen; a known path
            // whose hash differs, compared ignoring case, is blocked as changed.
            if (!expected.Remove(path, out var known))
            {
                Block("MOD_NOT_IN_MANIFEST", Loc.F("Мода нет в манифесте сборки: {0}.", path), path);
            }
            else if (!string.Equals(known.Sha256, hash, StringComparison.OrdinalIgnoreCase))
            {
                Block("MOD_CHANGED", Loc.F("Мод изменён после создания манифеста сборки: {0}.", path), path);
            }

            // A policy read from JSON may lack any of its collections.
            if (policy.DeniedSha256?.Any(denied => string.Equals(denied, hash, StringComparison.OrdinalIgnoreCase)) == true)
            {
                Block("MOD_DENIED_HASH", Loc.F("Мод в списке запрещённых: {0}.", path), path);
            }

            // Blank fragments are skipped because an empty fragment is contained in every name.
            // Only the file name is matched, not the folders in its relative path.
            if (policy.DeniedNameFragments?.Any(fragment =>
                    !string.IsNullOrWhiteSpace(fragment)
                    && entry.Name.Contains(fragment, StringComparison.OrdinalIgnoreCase)) == true)
            {
                Block("MOD_DENIED_NAME", Loc.F("Мод запрещён по названию: {0}.", path), path);
            }

            // With BlockUnknownMods on, a file passes only if AllowedSha256ByPath has its relative
            // path with the same hash, and a missing dictionary blocks every file. For example,
            // sub/a.jar allowed with hash h passes only while it still hashes to h.
            if (policy.BlockUnknownMods
                && !(policy.AllowedSha256ByPath?.TryGetValue(path, out var allowed) == true
                     && string.Equals(allowed, hash, StringComparison.OrdinalIgnoreCase)))
            {
                Block("MOD_NOT_ALLOWED", Loc.F("Мод не разрешён политикой сборки: {0}.", path), path);
            }
        }

        // Missing mods are warnings rather than blocks, so they leave the result valid; ordinal
        // sorting keeps their order stable.
        foreach (var path in expected.Keys.Order(StringComparer.Ordinal))
        {
            issues.Add(new ModValidationIssue(
                ModValidationSeverity.Warning,
                "MOD_MISSING",
                Loc.F("Мод из манифеста сборки не найден: {0}.", path),
                path));
        }

        // Valid means no Blocked issue, so an empty folder with an empty manifest is valid with no
        // issues.
        return new ModValidationResult(
            issues.All(issue => issue.Severity != ModValidationSeverity.Blocked),
            issues,
            manifest);
    }

    /// <summary>Every <c>*.jar</c> under the folder, hidden ones too, and every link, which is listed, not entered.</summary>
    private static List<FileSystemInfo> Scan(string modsDirectory)
    {
        InstanceRootGuard.EnsureNoReparsePoints(modsDirectory);
        // A missing folder gives no entries: creating a manifest then yields no mods, and
        // validating reports every manifest mod as missing.
        if (!Directory.Exists(modsDirectory))
        {
            return [];
        }

        // AttributesToSkip = 0 overrides the default that skips hidden and system entries.
        return new FileSystemEnumerable<FileSystemInfo>(
            modsDirectory,
            (ref FileSystemEntry entry) => entry.ToFileSystemInfo(),
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
        {
            // Links pass whatever their name or kind, so a link to a folder or to a non-jar file
            // is still reported. Plain directories are walked but never listed, and links are
            // never entered.
            ShouldIncludePredicate = (ref FileSystemEntry entry) =>
                IsLink(entry.Attributes)
                || (!entry.IsDirectory && entry.FileName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)),
            ShouldRecursePredicate = (ref FileSystemEntry entry) => !IsLink(entry.Attributes),
        }
            .OrderBy(entry => entry.FullName, StringComparer.Ordinal)
            .ToList();
    }

    private static bool IsLink(FileAttributes attributes) => attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// For example, folder C:\b\mods and file C:\b\mods\lib\x.jar give lib/x.jar; where the
    /// separator is already '/', Replace changes nothing.
    /// </summary>
    private static string RelativePath(string modsDirectory, FileSystemInfo entry) =>
        Path.GetRelativePath(modsDirectory, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');

    private static async Task<string> HashAsync(FileInfo file, CancellationToken cancellationToken)
    {
        // Shared read-write and delete access lets the hash be taken while another process holds
        // the file open, and the file is streamed rather than loaded whole.
        await using var stream = new FileStream(
            file.FullName,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Lowercase hex is the form stored in manifests, although ValidateAsync compares ignoring
        // case anyway.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
