/*
 * Sends one request to the Modrinth API and reads the JSON reply into the caller's type, and
 * declares the record shapes those replies are read into. The address is built from the settings'
 * base URL and a relative path. The token goes into the Authorization header when one is set. A
 * body, if given, is sent as JSON with the same snake_case options that are used for reading.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Models.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.Minecraft.Mods;

/// <summary>
/// The part of Modrinth API v2 the mod catalog calls: requests go to the settings' base URL with
/// the settings' token, replies are snake_case JSON.
/// </summary>
internal static class ModrinthCatalogApi
{
    /// <summary>
    /// Web defaults make reading case-insensitive, and the snake_case policy maps a reply field
    /// such as project_id to ProjectId; the same options shape request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static async Task<T> SendAsync<T>(
        HttpClient httpClient,
        LauncherSettings settings,
        HttpMethod method,
        string relativePath,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, ApiEndpoint.Build(settings.ModrinthApiBaseUrl, relativePath));
        if (!string.IsNullOrWhiteSpace(settings.ModrinthApiToken))
        {
            // Added without validation, so a bare token with no scheme goes in as it is.
            request.Headers.TryAddWithoutValidation("Authorization", settings.ModrinthApiToken.Trim());
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException before the body is read, so an error
        // reply is never parsed as data.
        response.EnsureSuccessStatusCode();
        // A JSON null reply deserializes to null and is turned into a JsonException, so callers
        // get either a value or an exception.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
               ?? throw new JsonException("Modrinth returned an empty reply.");
    }

    /// <summary>A JSON array of strings escaped for a query parameter (ids=, facets=).</summary>
    public static string Query(object value) => Uri.EscapeDataString(JsonSerializer.Serialize(value));

    public sealed record SearchPage(IReadOnlyList<Hit> Hits);

    public sealed record Hit(
        string ProjectId,
        string Slug,
        string Title,
        string? Description,
        string? Author,
        long Downloads,
        string? IconUrl,
        IReadOnlyList<string>? Categories,
        IReadOnlyList<string>? Versions,
        string? ProjectType);

    public sealed record Project(
        string Id,
        string Slug,
        string Title,
        string? Description,
        string? Body,
        string? ProjectType,
        string? SourceUrl,
        string? IssuesUrl,
        string? WikiUrl,
        License? License,
        DateTimeOffset? Updated);

    public sealed record License(string? Id, string? Name);

    /// <summary>
    /// Read both as the list from project/{id}/version and as the values of the version_files
    /// reply, which is keyed by hash.
    /// </summary>
    public sealed record Version(
        string Id,
        string ProjectId,
        string? Name,
        string VersionNumber,
        string? VersionType,
        IReadOnlyList<string>? GameVersions,
        IReadOnlyList<string>? Loaders,
        DateTimeOffset? DatePublished);
}
