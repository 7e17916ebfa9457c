/*
 * Reads and changes the signed-in player's skin and cape through the content service, and lists
 * the catalog entries to choose from. Every read or change goes through SendAsync, which needs a
 * non-blank token and an absolute content base URL. SendAsync adds the bearer header and an
 * optional JSON body, then maps the reply or a failure to an AppearanceResult with a code and a
 * localized message. The catalog comes from the launcher API through a GET that adds no bearer
 * header, keeps only skin and cape items, and drops repeated content keys. Token and settings are
 * fetched again on each call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Appearance;
using SyneNix.Core.Services.Appearance;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaContent;

/// <summary>
/// Скин и плащ — через FT Content API; к Drasl лаунчер напрямую не обращается.
/// </summary>
public sealed class HttpPlayerAppearanceService(
    HttpClient httpClient,
    ISettingsService settingsService,
    IAccessTokenProvider accessTokenProvider) : IPlayerAppearanceService
{
    public Task<AppearanceResult> GetAsync(CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "appearance", null, cancellationToken);

    /// <summary>
    /// The PNG bytes go out as Base64 with source "upload"; all three skin setters share one PUT
    /// path and differ only in the source field and its companion value.
    /// </summary>
    public Task<AppearanceResult> SetSkinFromFileAsync(
        byte[] png,
        string model,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Put,
            "appearance/skin",
            new
            {
                source = "upload",
                imageBase64 = Convert.ToBase64String(png),
                model,
            },
            cancellationToken);

    public Task<AppearanceResult> SetSkinFromCatalogAsync(string contentKey, CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Put,
            "appearance/skin",
            new { source = "catalog", contentKey },
            cancellationToken);

    public Task<AppearanceResult> SetSkinFromMinecraftAccountAsync(
        string minecraftName,
        CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Put,
            "appearance/skin",
            new { source = "minecraft", minecraftName },
            cancellationToken);

    /// <summary>
    /// Reset and cape removal send DELETE with a null body, so no content is attached.
    /// </summary>
    public Task<AppearanceResult> ResetSkinAsync(CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, "appearance/skin", null, cancellationToken);

    public Task<AppearanceResult> SetCapeAsync(string contentKey, CancellationToken cancellationToken)
        => SendAsync(
            HttpMethod.Put,
            "appearance/cape",
            new { contentKey },
            cancellationToken);

    public Task<AppearanceResult> RemoveCapeAsync(CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, "appearance/cape", null, cancellationToken);

    /// <summary>
    /// Витрина оформления — из FT Launcher API: скины и плащи каталога, по одному
    /// на ключ контента.
    /// </summary>
    public async Task<IReadOnlyList<AppearanceCatalogItem>> GetCatalogAsync(CancellationToken cancellationToken)
    {
        // The catalog uses SyneNixApiBaseUrl rather than the content URL, and this path has no try
        // block, so network and JSON exceptions reach the caller.
        var settings = await settingsService.LoadAsync(cancellationToken);
        var url = ApiEndpoint.Build(
            settings.SyneNixApiBaseUrl,
            "catalog/content?type=customization",
            "launcher/api/v1");
        var page = await httpClient.GetFromJsonAsync<CatalogPage>(url, cancellationToken);
        // A JSON null page gives an empty list, and slots are compared after lowering, so "Skin"
        // is kept and "hat" is dropped. The preview is the first non-blank file URL, and the last
        // flag is true only when every file has a URL, which also holds for an item with no files.
        // For example, URLs "" and "a" give preview "a" and flag false. For repeated keys,
        // compared ordinally, the earliest item wins.
        return (page?.Items ?? [])
            .Select(item => (item, slot: ReadString(item.Manifest, "slot")?.ToLowerInvariant()))
            .Where(entry => entry.slot is "skin" or "cape")
            .Select(entry => new AppearanceCatalogItem(
                entry.item.ContentKey,
                entry.item.DisplayName,
                entry.slot!,
                ReadString(entry.item.Manifest, "skinModel"),
                entry.item.Files.Select(file => file.Url).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)),
                entry.item.Files.All(file => !string.IsNullOrWhiteSpace(file.Url))))
            .GroupBy(item => item.ContentKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    private async Task<AppearanceResult> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        // The token is checked before settings load, so a signed-out user gets SIGN_IN_REQUIRED
        // even when the URL is also unset.
        var accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return AppearanceResult.Fail(
                "SIGN_IN_REQUIRED",
                Loc.T("Войдите в аккаунт CalbeTia."));
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        // A relative or missing base URL ends with CONTENT_API_NOT_CONFIGURED before any request
        // is built.
        if (!Uri.TryCreate(settings.FtContentApiBaseUrl, UriKind.Absolute, out _))
        {
            return AppearanceResult.Fail(
                "CONTENT_API_NOT_CONFIGURED",
                Loc.T("Адрес FT Content API не задан."));
        }

        using var request = new HttpRequestMessage(
            method,
            ApiEndpoint.Build(settings.FtContentApiBaseUrl, path, "api/v1/content/me"));
        try
        {
            request.Headers.Authorization = new("Bearer", accessToken);
            // Only the PUT calls pass a body; GET and DELETE go out without content.
            if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }

            using var response = await httpClient.SendAsync(request, cancellationToken);
            // 401 is handled before the general failure branch, so an expired session gets its own
            // code and no problem body is read.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return AppearanceResult.Fail("UNAUTHORIZED", Loc.T("Сессия FT истекла. Войдите заново."));
            }

            if (!response.IsSuccessStatusCode)
            {
                // Текст ответа показывается, только если он на русском.
                var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
                // The title is used only if it contains a character between U+0410 and U+044F.
                // "Not found" gives null, while "Скин не найден" is passed through WithReference.
                var infoMessage = problem.Title is not null && problem.Title.Any(ch => ch is (>= '\u0410' and <= '\u044F'))
                    ? problem.WithReference(problem.Title)
                    : null;

                // Интеграция на сервере выключена: не ошибка, а штатная ситуация —
                // человек хотел своё оформление, а сервер его не ведёт.
                if (problem.Code == "drasl_integration_disabled")
                {
                    return AppearanceResult.Fail(
                        problem.Code,
                        Loc.T("Скины на этом сервере CalbeTia не подключены. Играть можно — персонаж будет со стандартным скином."));
                }

                // Without a problem code the status number is used, so a bare 404 becomes
                // "HTTP_404"; the message prefers GenericMessage, then the qualifying title, then
                // Describe.
                return AppearanceResult.Fail(
                    problem.Code ?? $"HTTP_{(int)response.StatusCode}",
                    problem.GenericMessage() ?? infoMessage ?? problem.Describe());
            }

            // A success body of JSON null becomes INVALID_RESPONSE rather than an Ok with no
            // appearance.
            var appearance = await response.Content.ReadFromJsonAsync<PlayerAppearance>(cancellationToken);
            return appearance is null
                ? AppearanceResult.Fail("INVALID_RESPONSE", Loc.T("FT Content API вернул пустой ответ."))
                : AppearanceResult.Ok(appearance);
        }
        catch (HttpRequestException)
        {
            return AppearanceResult.Fail("NETWORK", UserFacingError.Offline);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException is treated as a timeout only when the caller did not cancel;
            // otherwise it propagates.
            return AppearanceResult.Fail("TIMEOUT", UserFacingError.Timeout);
        }
        catch (JsonException)
        {
            return AppearanceResult.Fail("INVALID_RESPONSE", UserFacingError.InvalidResponse);
        }
    }

    /// <summary>
    /// Returns a value only when the element is an object and the property holds a JSON string; a
    /// number, a JSON null or an absent manifest all give null.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    // Локальные контракты витрины.
    private sealed record CatalogPage(IReadOnlyList<CatalogItem> Items);
    /// <summary>
    /// Manifest stays a raw JsonElement so any manifest shape deserializes, and ReadString checks
    /// its kind before reading.
    /// </summary>
    private sealed record CatalogItem(
        string ContentKey,
        string DisplayName,
        IReadOnlyList<CatalogFile> Files,
        JsonElement Manifest);
    private sealed record CatalogFile(string Url);
}
