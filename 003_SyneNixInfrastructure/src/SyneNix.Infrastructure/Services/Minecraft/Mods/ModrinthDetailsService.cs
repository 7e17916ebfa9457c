/*
 * Builds the detail view for a search result. For a Modrinth project it fetches the project and
 * its version list in parallel, then maps them into text, license, update time, links and version
 * entries. For any other source it returns the card's own summary with no license or date and at
 * most the project-page link. Settings are loaded on each call for the API base URL and token, and
 * a link is kept only when its URL is absolute https.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Services.Minecraft.Mods;

/// <summary>A catalog card's project page: description, license, links and versions from Modrinth.</summary>
public sealed class ModrinthDetailsService : IModDetailsService
{
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;

    public ModrinthDetailsService(HttpClient httpClient, ISettingsService settingsService)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
    }

    public async Task<ModDetails> GetAsync(ModSearchResult mod, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(mod);
        // Null when the card's URL is missing or not https; for Modrinth it is then rebuilt from
        // the project's type and slug further down.
        var page = Link(Loc.T("Страница мода"), mod.ProjectUrl);
        if (mod.Source != ModSourceKind.Modrinth)
        {
            // Only Modrinth is asked for details; other sources keep what their card already has.
            return new ModDetails(mod.Summary, null, null, page is null ? [] : [page], []);
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        var path = "project/" + Uri.EscapeDataString(mod.Id);
        // Both requests start before either is awaited; awaiting WhenAll rethrows a failure, so a
        // failed version request fails the whole call.
        var projectTask = ModrinthCatalogApi.SendAsync<ModrinthCatalogApi.Project>(httpClient, settings, HttpMethod.Get, path, null, cancellationToken);
        var versionsTask = ModrinthCatalogApi.SendAsync<IReadOnlyList<ModrinthCatalogApi.Version>>(httpClient, settings, HttpMethod.Get, path + "/version", null, cancellationToken);
        await Task.WhenAll(projectTask, versionsTask);
        var project = projectTask.Result;
        var versions = versionsTask.Result;

        page ??= Link(Loc.T("Страница мода"), $"https://modrinth.com/{project.ProjectType ?? "mod"}/{project.Slug}");
        // OfType drops the nulls that Link returns for absent or non-https URLs, so only usable
        // links remain.
        var links = new[]
            {
                page,
                Link(Loc.T("Исходный код"), project.SourceUrl),
                Link(Loc.T("Сообщить о проблеме"), project.IssuesUrl),
                Link(Loc.T("Вики"), project.WikiUrl),
            }
            .OfType<ModLink>()
            .ToArray();
        // The license name is preferred and its id is the fallback; a blank result becomes null
        // below.
        var license = string.IsNullOrWhiteSpace(project.License?.Name) ? project.License?.Id : project.License.Name;
        return new ModDetails(
            string.IsNullOrWhiteSpace(project.Body) ? project.Description : project.Body,
            string.IsNullOrWhiteSpace(license) ? null : license,
            project.Updated,
            links,
            versions.Select(version => new ModVersionInfo(
                version.Name ?? string.Empty,
                version.VersionNumber,
                version.VersionType ?? "release",
                version.DatePublished,
                version.GameVersions ?? [],
                version.Loaders ?? [])).ToArray());
    }

    /// <summary>
    /// A null, relative or non-https value yields null instead of a link.
    /// </summary>
    private static ModLink? Link(string title, string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? new ModLink(title, uri) : null;
}
