// Stand-in for the Modrinth API v2 (see Program.cs): search, projects, versions, version lookups by file hash, and the files.
using System.Text.Json;

namespace CalbeTia.Stub;

/// <summary>
/// The part of https://api.modrinth.com/v2 the launcher calls, at <c>/modrinth/v2</c> (set ModrinthApiBaseUrl to
/// <c>http://127.0.0.1:&lt;port&gt;/modrinth/v2</c>), in Modrinth's own snake_case shapes. As there, a missing project,
/// version or file is a bare 404 and bad input a 400 <c>{error: "invalid_input", description}</c>; the Authorization
/// header (a Modrinth token) and User-Agent are accepted and not checked. Files are served at <c>/modrinth/files/{file}</c>.
/// </summary>
public static class ModrinthEndpoints
{
    private const int DefaultLimit = 10, MaxLimit = 100;
    private static readonly JsonSerializerOptions Json = new(StubState.Json) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly string[] Indexes = ["relevance", "downloads", "follows", "newest", "updated"];
    private static readonly string[] FacetKeys = ["categories", "versions", "project_type", "project_id", "author", "license", "client_side", "server_side"];

    public static void Map(WebApplication app)
    {
        // Makes the jars now: a seed naming a missing project or version stops the start.
        _ = app.Services.GetRequiredService<StubState>().ModrinthProjects;

        RouteGroupBuilder api = app.MapGroup("/modrinth/v2");
        api.MapGet("/search", Search);
        api.MapGet("/project/{idOrSlug}", (string idOrSlug, StubState state) =>
            state.FindModrinthProject(idOrSlug) is { } project ? Results.Json(ProjectView(project), Json) : Results.NotFound());
        api.MapGet("/projects", (HttpRequest request, StubState state) =>
            !TryJson(request, "ids", out List<string>? ids) || ids is null
                ? Invalid("ids must be a JSON array of project ids or slugs.")
                : Results.Json(ids.Select(id => state.FindModrinthProject(id)).OfType<ModrinthProject>().Distinct().Select(ProjectView).ToList(), Json));
        api.MapGet("/project/{idOrSlug}/version", ProjectVersions);
        api.MapGet("/version/{id}", (string id, HttpRequest request, StubState state) =>
            state.FindModrinthVersion(id) is { } version ? Results.Json(VersionView(state, version, request), Json) : Results.NotFound());
        api.MapGet("/version_file/{hash}", (string hash, string? algorithm, HttpRequest request, StubState state) =>
            Algorithm(algorithm, hash) is not { } chosen
                ? Invalid("algorithm must be sha1 or sha512.")
                : ByHash(state, request, chosen, hash) is { } version ? Results.Json(VersionView(state, version, request), Json) : Results.NotFound());
        api.MapPost("/version_files", VersionFiles);

        // Files are found by file name alone, so if two versions have a jar with the same name,
        // the first version's bytes are served. Modrinth's own file URLs carry the project and
        // version ids, so such files stay apart there.
        app.MapGet(StubState.ModrinthFilesPath + "{file}", (string file, HttpRequest request, StubState state) =>
            state.ModrinthVersions.Select(version => state.ModrinthFileOf(version, StubState.BaseUrl(request))).FirstOrDefault(found => found.Name == file) is { } found
                ? Results.File(found.Bytes, found.Name.EndsWith(".mrpack", StringComparison.Ordinal) ? "application/x-modrinth-modpack+zip" : "application/java-archive", found.Name)
                : Results.NotFound());
    }

    private static IResult Invalid(string description) =>
        Results.Json(new { Error = "invalid_input", Description = description }, Json, statusCode: 400);

    /// <summary>A query parameter holding JSON, as Modrinth's arrays are sent: true with the default when it is absent, false when it is not valid.</summary>
    private static bool TryJson<T>(HttpRequest request, string name, out T? value)
    {
        value = default;
        string? text = request.Query[name];
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        try
        {
            value = JsonSerializer.Deserialize<T>(text);
            return value is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Facets are OR-groups joined by AND; <c>categories</c> matches loaders too, <c>versions</c> game versions.
    /// Query text must appear in the title or the description; relevance scores a title match over a description match, then downloads.</summary>
    private static IResult Search(HttpRequest request, StubState state, string? query, string? index, int? offset, int? limit)
    {
        if (!TryJson(request, "facets", out List<List<string?>?>? facets) || Facets(facets) is not { } groups)
        {
            return Invalid($"Error while parsing facets: expected a JSON array of arrays of \"key:value\" strings, each key one of {string.Join(", ", FacetKeys)}.");
        }

        string order = string.IsNullOrEmpty(index) ? "relevance" : index;
        if (!Indexes.Contains(order))
        {
            return Invalid($"Invalid index: {index}. Use one of {string.Join(", ", Indexes)}.");
        }

        if (offset < 0 || limit < 0)
        {
            return Invalid("offset and limit must not be negative.");
        }

        string text = query?.Trim() ?? string.Empty;
        // Modrinth ranks through a search engine that tolerates typos. Here, a project matches
        // only when its title or description contains the query as a case-insensitive substring. A
        // title hit scores 2 and a description hit 1, so a project with the text in both (3) sorts
        // ahead of a title-only match (2), and ties fall back to downloads.
        int Score(ModrinthProject project) =>
            (project.Title.Contains(text, StringComparison.OrdinalIgnoreCase) ? 2 : 0) + (project.Description.Contains(text, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        List<ModrinthProject> found = state.ModrinthProjects
            .Where(project => (text.Length == 0 || Score(project) > 0)
                              && groups.All(group => group.Any(facet => FacetValues(project, facet.Key).Contains(facet.Value, StringComparer.OrdinalIgnoreCase))))
            .ToList();
        IEnumerable<ModrinthProject> ordered = order switch
        {
            "downloads" => found.OrderByDescending(project => project.Downloads),
            "follows" => found.OrderByDescending(project => project.Followers),
            "newest" => found.OrderByDescending(project => project.Published),
            "updated" => found.OrderByDescending(project => project.Updated),
            _ => found.OrderByDescending(project => text.Length == 0 ? 0 : Score(project)).ThenByDescending(project => project.Downloads),
        };
        int skip = offset ?? 0, take = Math.Min(limit ?? DefaultLimit, MaxLimit);
        return Results.Json(new { Hits = ordered.Skip(skip).Take(take).Select(Hit).ToList(), Offset = skip, Limit = take, TotalHits = found.Count }, Json);
    }

    /// <summary>The facets as OR-groups of (key, value); null when one is not "key:value" with a known key.</summary>
    private static List<List<(string Key, string Value)>>? Facets(List<List<string?>?>? facets)
    {
        List<List<(string Key, string Value)>> groups = [];
        foreach (List<string?>? group in facets ?? [])
        {
            if (group is null)
            {
                return null;
            }

            List<(string Key, string Value)> parsed = [];
            foreach (string? facet in group)
            {
                int colon = facet?.IndexOf(':') ?? -1;
                // Modrinth's facets also accept operators such as != or >= in place of the colon.
                // Here, only key:value with a key from FacetKeys passes. Anything else, including
                // those operators, turns the whole search into a 400.
                if (colon < 0 || !FacetKeys.Contains(facet![..colon].Trim()))
                {
                    return null;
                }

                parsed.Add((facet[..colon].Trim(), facet[(colon + 1)..].Trim()));
            }

            groups.Add(parsed);
        }

        return groups;
    }

    private static IEnumerable<string> FacetValues(ModrinthProject project, string key) => key switch
    {
        "categories" => project.Categories.Concat(project.Loaders),
        "versions" => project.GameVersions,
        "project_type" => [project.ProjectType],
        "project_id" => [project.Id],
        "author" => [project.Author],
        "license" => [project.License.Id],
        "client_side" => [project.ClientSide],
        _ => [project.ServerSide],
    };

    private static object Hit(ModrinthProject project)
    {
        List<string> categories = [.. project.Categories, .. project.Loaders];
        return new
        {
            ProjectId = project.Id,
            project.ProjectType,
            project.Slug,
            project.Author,
            project.Title,
            project.Description,
            Categories = categories,
            DisplayCategories = categories,
            Versions = project.GameVersions,
            project.Downloads,
            Follows = project.Followers,
            IconUrl = (string?)null,
            DateCreated = project.Published.UtcDateTime,
            DateModified = project.Updated.UtcDateTime,
            LatestVersion = project.GameVersions[^1],
            License = project.License.Id,
            Gallery = Array.Empty<string>(),
            FeaturedGallery = (string?)null,
            Color = (int?)null,
            project.ClientSide,
            project.ServerSide,
        };
    }

    /// <summary>
    /// Unlike Modrinth, every project is reported with status approved and an approval time equal
    /// to its publish time. Icon, Discord link, donation links and gallery are always empty.
    /// </summary>
    private static object ProjectView(ModrinthProject project) => new
    {
        project.Id,
        project.Slug,
        project.ProjectType,
        project.Team,
        project.Title,
        project.Description,
        project.Body,
        Published = project.Published.UtcDateTime,
        Updated = project.Updated.UtcDateTime,
        Approved = project.Published.UtcDateTime,
        Status = "approved",
        License = new { project.License.Id, project.License.Name, Url = (string?)null },
        project.ClientSide,
        project.ServerSide,
        project.Downloads,
        project.Followers,
        project.Categories,
        AdditionalCategories = Array.Empty<string>(),
        project.GameVersions,
        project.Loaders,
        Versions = project.Versions.OrderBy(version => version.DatePublished).Select(version => version.Id).ToList(),
        IconUrl = (string?)null,
        project.IssuesUrl,
        project.SourceUrl,
        project.WikiUrl,
        DiscordUrl = (string?)null,
        DonationUrls = Array.Empty<object>(),
        Gallery = Array.Empty<object>(),
        Color = (int?)null,
    };

    /// <summary>The project's versions, newest first; <c>loaders</c> and <c>game_versions</c> (JSON arrays) keep those sharing one.</summary>
    private static IResult ProjectVersions(string idOrSlug, HttpRequest request, StubState state)
    {
        if (!TryJson(request, "loaders", out List<string>? loaders) || !TryJson(request, "game_versions", out List<string>? games))
        {
            return Invalid("loaders and game_versions must be JSON arrays of strings.");
        }

        return state.FindModrinthProject(idOrSlug) is not { } project
            ? Results.NotFound()
            : Results.Json(project.Versions
                .Where(version => loaders is not { Count: > 0 } || version.Loaders.Intersect(loaders, StringComparer.OrdinalIgnoreCase).Any())
                .Where(version => games is not { Count: > 0 } || version.GameVersions.Intersect(games).Any())
                .OrderByDescending(version => version.DatePublished)
                .Select(version => VersionView(state, version, request))
                .ToList(), Json);
    }

    private static object VersionView(StubState state, ModrinthVersion version, HttpRequest request)
    {
        string baseUrl = StubState.BaseUrl(request);
        ModrinthFile file = state.ModrinthFileOf(version, baseUrl);
        // Unlike Modrinth, every version is reported as not featured and listed. It carries
        // exactly one file, marked primary with a null file type, even though Modrinth versions
        // can have several files.
        return new
        {
            version.Id,
            version.ProjectId,
            state.FindModrinthProject(version.ProjectId)!.AuthorId,
            Featured = false,
            version.Name,
            version.VersionNumber,
            version.Changelog,
            DatePublished = version.DatePublished.UtcDateTime,
            version.Downloads,
            version.VersionType,
            Status = "listed",
            version.GameVersions,
            version.Loaders,
            Dependencies = (version.Dependencies ?? []).Select(dependency => new { dependency.VersionId, dependency.ProjectId, dependency.FileName, dependency.DependencyType }),
            Files = new[]
            {
                new
                {
                    Hashes = new { file.Sha512, file.Sha1 },
                    Url = baseUrl + StubState.ModrinthFilesPath + file.Name,
                    Filename = file.Name,
                    Primary = true,
                    Size = file.Bytes.Length,
                    FileType = (string?)null,
                },
            },
        };
    }

    /// <summary>sha1 or sha512; when none is named, the one the hash's length suggests, as Modrinth does.</summary>
    private static string? Algorithm(string? algorithm, string? hash) =>
        string.IsNullOrEmpty(algorithm) ? hash?.Length == 128 ? "sha512" : "sha1" : algorithm is "sha1" or "sha512" ? algorithm : null;

    private static ModrinthVersion? ByHash(StubState state, HttpRequest request, string algorithm, string hash) =>
        state.ModrinthVersions.FirstOrDefault(version => state.ModrinthFileOf(version, StubState.BaseUrl(request)) is var file
            && string.Equals(algorithm == "sha512" ? file.Sha512 : file.Sha1, hash, StringComparison.OrdinalIgnoreCase));

    /// <summary>The versions holding the given files, keyed by hash (lowercase); unknown hashes are left out.</summary>
    private static IResult VersionFiles(HashList body, HttpRequest request, StubState state)
    {
        if (body.Hashes is null || body.Hashes.Any(string.IsNullOrEmpty))
        {
            return Invalid("hashes must be a JSON array of file hashes.");
        }

        if (Algorithm(body.Algorithm, body.Hashes.FirstOrDefault()) is not { } algorithm)
        {
            return Invalid("algorithm must be sha1 or sha512.");
        }

        Dictionary<string, object> found = new(StringComparer.Ordinal);
        foreach (string hash in body.Hashes.Select(hash => hash!.ToLowerInvariant()).Distinct())
        {
            if (ByHash(state, request, algorithm, hash) is { } version)
            {
                found[hash] = VersionView(state, version, request);
            }
        }

        return Results.Json(found, Json);
    }

    private sealed record HashList(List<string?>? Hashes, string? Algorithm);
}
