// Stand-in for the Modrinth API (see Program.cs): the seeded projects and versions, the mod jars made for them and the modpacks' .mrpack files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeTia.Stub;

public sealed partial class StubState
{
    public const string ModrinthFilesPath = "/modrinth/files/";

    /// <summary>
    /// Unlike Modrinth, where a version's .mrpack is a single uploaded file, this stub builds it on
    /// first request and keeps one per base address, because its download URLs contain that
    /// address.
    /// </summary>
    private readonly Dictionary<(string BaseUrl, string VersionId), ModrinthFile> _modrinthPacks = [];
    private IReadOnlyList<ModrinthProject>? _modrinthProjects;

    /// <summary>The seed section <c>modrinthProjects</c>, made on first use: "$release" in a version's game versions stands for
    /// the seed's release, and each mod version gets its jar.</summary>
    public IReadOnlyList<ModrinthProject> ModrinthProjects
    {
        get
        {
            lock (Sync)
            {
                return _modrinthProjects ??= LoadModrinth();
            }
        }
    }

    public IEnumerable<ModrinthVersion> ModrinthVersions => ModrinthProjects.SelectMany(project => project.Versions);

    public ModrinthProject? FindModrinthProject(string idOrSlug) =>
        ModrinthProjects.FirstOrDefault(project => project.Id == idOrSlug || string.Equals(project.Slug, idOrSlug, StringComparison.OrdinalIgnoreCase));

    public ModrinthVersion? FindModrinthVersion(string id) => ModrinthVersions.FirstOrDefault(version => version.Id == id);

    /// <summary>The version's file as reached at <paramref name="baseUrl"/>: a mod's jar, or a modpack's .mrpack, which names
    /// its mods' download URLs and so is made once for each base address.</summary>
    public ModrinthFile ModrinthFileOf(ModrinthVersion version, string baseUrl)
    {
        if (version.Jar is { } jar)
        {
            return jar;
        }

        lock (Sync)
        {
            if (!_modrinthPacks.TryGetValue((baseUrl, version.Id), out ModrinthFile? pack))
            {
                _modrinthPacks[(baseUrl, version.Id)] = pack = MrPack(version, baseUrl);
            }

            return pack;
        }
    }

    private List<ModrinthProject> LoadModrinth()
    {
        List<ModrinthProject> seeded = Data.Section<List<ModrinthProject>>("modrinthProjects");
        HashSet<string> versionIds = seeded.SelectMany(project => project.Versions).Select(version => version.Id).ToHashSet();
        string? ModIdOf(string? projectId) =>
            seeded.FirstOrDefault(project => project.Id == projectId)?.ModId ?? throw new InvalidDataException($"Modrinth dependency on {projectId}: no such mod project.");

        return seeded.Select(project => project with
        {
            Versions = project.Versions.Select(version =>
            {
                if (version.Includes?.FirstOrDefault(id => !versionIds.Contains(id)) is { } missing)
                {
                    throw new InvalidDataException($"Modrinth version {version.Id} includes {missing}: no such version.");
                }

                ModrinthVersion placed = version with
                {
                    ProjectId = project.Id,
                    Name = version.Name ?? $"{project.Title} {version.VersionNumber}",
                    GameVersions = version.GameVersions.Select(game => game == "$release" ? Data.Release : game).ToList(),
                };
                // Only mod versions get their file here: a jar made in memory from the seed.
                // Modrinth instead serves the files authors upload. A modpack version gets no jar,
                // and its .mrpack is built later, by ModrinthFileOf.
                return project.ProjectType == "modpack" ? placed : placed with { Jar = ModJar(project, placed, ModIdOf) };
            }).ToList(),
        }).ToList();
    }

    /// <summary>A small jar declaring the mod's id, the mods it requires and those it can use: <c>fabric.mod.json</c>
    /// (<c>depends</c>, <c>suggests</c>) for Fabric and Quilt, <c>META-INF/mods.toml</c> for Forge.</summary>
    private static ModrinthFile ModJar(ModrinthProject project, ModrinthVersion version, Func<string?, string?> modIdOf)
    {
        string modId = project.ModId ?? throw new InvalidDataException($"Modrinth project {project.Id} has no modId.");
        List<string> Mods(string type) =>
            (version.Dependencies ?? []).Where(dependency => dependency.DependencyType == type).Select(dependency => modIdOf(dependency.ProjectId)!).ToList();

        Dictionary<string, string> files = new() { ["META-INF/MANIFEST.MF"] = "Manifest-Version: 1.0\r\n" };
        if (version.Loaders.Contains("forge"))
        {
            StringBuilder toml = new($"modLoader=\"javafml\"\nloaderVersion=\"[47,)\"\nlicense=\"{project.License.Id}\"\n\n"
                + $"[[mods]]\nmodId=\"{modId}\"\nversion=\"{version.VersionNumber}\"\ndisplayName=\"{project.Title}\"\n");
            IEnumerable<(string Id, bool Mandatory)> dependencies =
                [("forge", true), ("minecraft", true), .. Mods("required").Select(id => (id, true)), .. Mods("optional").Select(id => (id, false))];
            foreach ((string id, bool mandatory) in dependencies)
            {
                toml.Append($"\n[[dependencies.{modId}]]\nmodId=\"{id}\"\nmandatory={(mandatory ? "true" : "false")}\nversionRange=\"[0,)\"\nordering=\"NONE\"\nside=\"BOTH\"\n");
            }

            files["META-INF/mods.toml"] = toml.ToString();
        }
        else
        {
            Dictionary<string, object> depends = new() { ["fabricloader"] = ">=0.14.0", ["minecraft"] = version.GameVersions };
            Mods("required").ForEach(id => depends[id] = "*");
            files["fabric.mod.json"] = JsonSerializer.Serialize(new
            {
                SchemaVersion = 1,
                Id = modId,
                Version = version.VersionNumber,
                Name = project.Title,
                project.Description,
                License = project.License.Id,
                Environment = "*",
                Depends = depends,
                Suggests = Mods("optional").ToDictionary(id => id, _ => "*"),
            }, Json);
        }

        // The jar holds only a manifest and the loader's metadata file, and it has no classes.
        return new ModrinthFile($"{project.Slug}-{version.VersionNumber}.jar", StoredZip(files));
    }

    /// <summary>A Modrinth modpack (<c>modrinth.index.json</c>, format 1) holding the versions it includes as downloads
    /// from this stand-in, and one override file.</summary>
    private ModrinthFile MrPack(ModrinthVersion version, string baseUrl)
    {
        ModrinthProject project = FindModrinthProject(version.ProjectId)!;
        string loader = version.Loaders.FirstOrDefault() ?? "fabric";
        string index = JsonSerializer.Serialize(new
        {
            FormatVersion = 1,
            Game = "minecraft",
            VersionId = version.VersionNumber,
            Name = project.Title,
            Summary = project.Description,
            Files = (version.Includes ?? []).Select(id =>
            {
                ModrinthVersion mod = FindModrinthVersion(id)!;
                ModrinthFile jar = mod.Jar ?? throw new InvalidDataException($"Modrinth version {version.Id} includes {id}, which is not a mod.");
                string server = FindModrinthProject(mod.ProjectId)!.ServerSide == "unsupported" ? "unsupported" : "required";
                return new
                {
                    Path = "mods/" + jar.Name,
                    Hashes = new { jar.Sha1, jar.Sha512 },
                    Env = new { Client = "required", Server = server },
                    Downloads = new[] { baseUrl + ModrinthFilesPath + jar.Name },
                    FileSize = jar.Bytes.Length,
                };
            }).ToList(),
            Dependencies = new Dictionary<string, string>
            {
                ["minecraft"] = Data.Release,
                [loader is "fabric" or "quilt" ? loader + "-loader" : loader] = version.LoaderVersion ?? string.Empty,
            },
        }, Json);
        return new ModrinthFile($"{project.Slug}-{version.VersionNumber}.mrpack", StoredZip(new Dictionary<string, string>
        {
            ["modrinth.index.json"] = index,
            [$"overrides/config/{project.Slug}.txt"] = $"Installed from the Modrinth stand-in's {project.Title} {version.VersionNumber}.\n",
        }));
    }
}

/// <summary>A Modrinth project as seeded; its loaders, game versions and last update come from its versions.</summary>
public sealed record ModrinthProject(
    string Id,
    string Slug,
    string Title,
    string Description,
    string Body,
    string ProjectType,
    string Author,
    string AuthorId,
    string Team,
    long Downloads,
    int Followers,
    List<string> Categories,
    ModrinthLicense License,
    string ClientSide,
    string ServerSide,
    DateTimeOffset Published,
    List<ModrinthVersion> Versions,
    string? ModId = null,
    string? SourceUrl = null,
    string? IssuesUrl = null,
    string? WikiUrl = null)
{
    public List<string> Loaders => Versions.SelectMany(version => version.Loaders).Distinct().ToList();

    /// <summary>Oldest first.</summary>
    public List<string> GameVersions => Versions.SelectMany(version => version.GameVersions).Distinct()
        .OrderBy(game => Version.TryParse(game, out Version? parsed) ? parsed : new Version(0, 0)).ToList();

    public DateTimeOffset Updated => Versions.Max(version => version.DatePublished);
}

/// <summary>A version of a project; a modpack's names the versions its .mrpack holds (<c>Includes</c>) and its loader's version.</summary>
public sealed record ModrinthVersion(
    string Id,
    string VersionNumber,
    string VersionType,
    List<string> GameVersions,
    List<string> Loaders,
    DateTimeOffset DatePublished,
    long Downloads,
    string? Name = null,
    string? Changelog = null,
    List<ModrinthDependency>? Dependencies = null,
    List<string>? Includes = null,
    string? LoaderVersion = null)
{
    [JsonIgnore]
    public string ProjectId { get; init; } = string.Empty;

    [JsonIgnore]
    public ModrinthFile? Jar { get; init; }
}

public sealed record ModrinthDependency(string? ProjectId, string DependencyType, string? VersionId = null, string? FileName = null);

public sealed record ModrinthLicense(string Id, string Name);

public sealed class ModrinthFile(string name, byte[] bytes)
{
    public string Name { get; } = name;

    public byte[] Bytes { get; } = bytes;

    public string Sha1 { get; } = Convert.ToHexStringLower(SHA1.HashData(bytes));

    public string Sha512 { get; } = Convert.ToHexStringLower(SHA512.HashData(bytes));
}
