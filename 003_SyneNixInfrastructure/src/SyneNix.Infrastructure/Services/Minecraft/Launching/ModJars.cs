using System.Collections.Frozen;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>One jar in an instance's <c>mods</c> folder: the mod ids it declares and the mod ids it requires.</summary>
/// <remarks>Both sets compare ids case-insensitively; dependencies on the game and its loaders are left out.</remarks>
public sealed record ModJar(string FileName, IReadOnlySet<string> Ids, IReadOnlySet<string> Depends);

/// <summary>
///     Reads what the jars of a <c>mods</c> folder declare in their loader metadata: <c>fabric.mod.json</c>,
///     <c>quilt.mod.json</c>, <c>META-INF/mods.toml</c> and <c>META-INF/neoforge.mods.toml</c>.
/// </summary>
/// <remarks>
///     A jar that cannot be read, or declares nothing, still appears, under its file-name stem as its only id, so a
///     broken mod can still be searched for and switched off. Jar-in-jar contents are not looked into.
/// </remarks>
public static class ModJars
{
    /// <summary>
    /// This limit is compared with an entry's uncompressed length. Any metadata file over 1 MiB is
    /// treated as absent and never parsed.
    /// </summary>
    private const long MaxMetadataBytes = 1024 * 1024;

    /// <summary>
    /// Comments and trailing commas are accepted, so such a metadata file is read rather than
    /// counted as unreadable.
    /// </summary>
    private static readonly JsonDocumentOptions Json = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>Ids that belong to the game, Java and the loaders rather than to any mod.</summary>
    public static IReadOnlySet<string> Platform { get; } = new[]
    {
        "minecraft", "java", "fabricloader", "fabric-loader", "fabric", "quilt_loader", "forge", "neoforge", "fml",
        "javafml", "lowcodefml", "mixin"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every <c>*.jar</c> directly in the folder, symlinks and hidden files excepted, by file name.</summary>
    public static IReadOnlyList<ModJar> Read(string modsDirectory)
    {
        FileInfo[] files;
        try
        {
            var folder = new DirectoryInfo(modsDirectory);
            if (!folder.Exists)
            {
                return [];
            }

            // Only the top folder is listed. Reparse points are skipped, so symlinks and junctions
            // are never followed. IgnoreInaccessible skips unreadable entries instead of throwing
            // partway through the listing.
            files = folder.GetFiles(
                "*.jar",
                new EnumerationOptions
                {
                    MatchCasing = MatchCasing.CaseInsensitive,
                    AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Hidden,
                    IgnoreInaccessible = true
                }
            );
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        // Sorting by name case-insensitively makes the order the same whatever order the file
        // system enumerates in.
        return files
            .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ReadJar)
            .ToList();
    }

    private static ModJar ReadJar(FileInfo file)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var depends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The sharing flags let a jar be read while another process has it open for writing or
            // deletion.
            using var stream = new FileStream(
                file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete
            );
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            // All four metadata files are read and merged, so a jar that carries both Fabric and
            // Forge metadata contributes ids from each.
            using (var fabric = ReadJson(zip, "fabric.mod.json"))
            {
                if (fabric?.RootElement is { ValueKind: JsonValueKind.Object } root)
                {
                    Add(ids, Text(root, "id"));
                    Add(ids, Entries(root, "provides"));
                    if (root.TryGetProperty("depends", out var fabricDepends) &&
                        fabricDepends.ValueKind == JsonValueKind.Object
                       )
                    {
                        // In Fabric, depends is an object whose property names are the mod ids;
                        // the version ranges are ignored.
                        Add(depends, fabricDepends.EnumerateObject().Select(dependency => dependency.Name));
                    }
                }
            }

            using (var quilt = ReadJson(zip, "quilt.mod.json"))
            {
                // If quilt_loader is not an object, Text and Entries return nothing and the jar
                // contributes nothing here.
                if (quilt?.RootElement is { ValueKind: JsonValueKind.Object } root &&
                    root.TryGetProperty("quilt_loader", out var loader)
                   )
                {
                    Add(ids, Text(loader, "id"));
                    Add(ids, Entries(loader, "provides"));
                    Add(depends, Entries(loader, "depends"));
                }
            }

            ReadToml(zip, "META-INF/mods.toml", ids, depends);
            ReadToml(zip, "META-INF/neoforge.mods.toml", ids, depends);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or JsonException
                                              or UnauthorizedAccessException)
        {
            // Any failure throws away partial results. A half-read jar is then listed under its
            // file stem with no dependencies, just like an unreadable one.
            ids.Clear();
            depends.Clear();
        }

        if (ids.Count == 0)
        {
            // For example, "broken-mod-1.2.jar" gets the single id "broken-mod-1.2".
            ids.Add(Path.GetFileNameWithoutExtension(file.Name));
        }

        // Platform ids are removed only from Depends, after every source has been read, TOML
        // included. Ids keep them.
        depends.ExceptWith(Platform);
        return new ModJar(file.Name, ids, depends);
    }

    /// <summary>
    /// A missing entry and an oversize entry both give null, and callers treat both as absent.
    /// </summary>
    private static Stream? Open(ZipArchive zip, string path) =>
        zip.GetEntry(path) is { Length: <= MaxMetadataBytes } entry ? entry.Open() : null;

    private static JsonDocument? ReadJson(ZipArchive zip, string path)
    {
        using var stream = Open(zip, path);
        // JsonDocument.Parse reads the whole stream, so disposing the stream afterwards does not
        // affect the document.
        return stream is null ? null : JsonDocument.Parse(stream, Json);
    }

    private static string? Text(JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object &&
        owner.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>An array of ids, each a string or an object with an <c>id</c>; optional ones are skipped.</summary>
    private static IEnumerable<string?> Entries(JsonElement owner, string name)
    {
        if (owner.ValueKind != JsonValueKind.Object ||
            !owner.TryGetProperty(name, out var array) ||
            array.ValueKind != JsonValueKind.Array
           )
        {
            yield break;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                yield return item.GetString();
            }
            else if (item.ValueKind == JsonValueKind.Object &&
                     !(item.TryGetProperty("optional", out var optional) && optional.ValueKind == JsonValueKind.True)
                    )
            {
                // An object entry with no string id yields null, which Add drops.
                yield return Text(item, "id");
            }
        }
    }

    /// <summary>
    ///     A line-by-line reading of a Forge or NeoForge <c>mods.toml</c>: the <c>modId</c> of every <c>[[mods]]</c>
    ///     table, and of every required <c>[[dependencies.*]]</c> table (<c>mandatory=true</c>,
    ///     <c>type="required"</c>, or neither flag given).
    /// </summary>
    private static void ReadToml(ZipArchive zip, string path, HashSet<string> ids, HashSet<string> depends)
    {
        using var stream = Open(zip, path);
        if (stream is null)
        {
            return;
        }

        using var reader = new StreamReader(stream);
        string? table = null, dependency = null, type = null, closing = null;
        bool? mandatory = null;

        // This runs at every table header and once at end of file, so the last dependency table is
        // also committed. mandatory=false, or a type other than "required", drops the dependency.
        void EndDependency()
        {
            if (dependency is not null &&
                (mandatory == true ||
                 string.Equals(type, "required", StringComparison.OrdinalIgnoreCase) ||
                 (mandatory is null && type is null))
               )
            {
                Add(depends, dependency);
            }

            dependency = type = null;
            mandatory = null;
        }

        while (reader.ReadLine() is { } raw)
        {
            var line = raw.Trim();
            if (closing is not null)
            {
                // Inside a multi-line string, such as a description: nothing here is a key or a table.
                closing = line.Contains(closing, StringComparison.Ordinal) ? null : closing;
                continue;
            }

            if (line.StartsWith('['))
            {
                EndDependency();
                // Spaces are removed so that "[[ mods ]]" matches "[[mods]]".
                var header = line.Replace(" ", "", StringComparison.Ordinal);
                // Any other table sets table to null, so its keys are ignored until the next
                // recognised header.
                table = header.StartsWith("[[mods]]", StringComparison.Ordinal) ? "mods"
                    : header.StartsWith("[[dependencies.", StringComparison.Ordinal) ? "dependencies"
                    : null;
                continue;
            }

            var equals = line.IndexOf('=');
            // A line without '=', a line starting with '=', and a comment line are all skipped.
            if (equals <= 0 || line.StartsWith('#'))
            {
                continue;
            }

            // Quoted keys such as "modId" are matched as if bare.
            var key = line[..equals].Trim().Trim('"', '\'');
            var value = line[(equals + 1)..].Trim();
            if (value.StartsWith("'''", StringComparison.Ordinal) || value.StartsWith("\"\"\"", StringComparison.Ordinal))
            {
                // The closing delimiter is searched for after the opening three characters.
                // description='''text''' closes on its own line and sets no multi-line state. The
                // value is discarded either way.
                closing = value.IndexOf(value[..3], 3, StringComparison.Ordinal) < 0 ? value[..3] : null;
                continue;
            }

            value = Unquote(value);
            switch (table, key)
            {
                case ("mods", "modId"):
                    Add(ids, value);
                    break;
                case ("dependencies", "modId"):
                    dependency = value;
                    break;
                case ("dependencies", "mandatory"):
                    // Any value other than true counts as false.
                    mandatory = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    break;
                case ("dependencies", "type"):
                    type = value;
                    break;
            }
        }

        EndDependency();
    }

    private static string Unquote(string value)
    {
        // Examples: "examplemod" # note → examplemod; an unterminated "abc → abc; true # x → true.
        if (value.Length > 0 && value[0] is '"' or '\'')
        {
            var end = value.IndexOf(value[0], 1);
            return end > 0 ? value[1..end] : value[1..];
        }

        var comment = value.IndexOf('#');
        return (comment >= 0 ? value[..comment] : value).Trim();
    }

    private static void Add(HashSet<string> set, IEnumerable<string?> ids)
    {
        foreach (var id in ids)
        {
            Add(set, id);
        }
    }

    /// <summary>Adds a mod id, dropping a Quilt-style <c>group:</c> prefix; blank ids are ignored.</summary>
    private static void Add(HashSet<string> set, string? id)
    {
        // For example, "org.example:core" becomes "core". With no colon, LastIndexOf returns -1
        // and the whole id is kept.
        id = id?[(id.LastIndexOf(':') + 1)..].Trim();
        if (!string.IsNullOrEmpty(id))
        {
            set.Add(id);
        }
    }
}
