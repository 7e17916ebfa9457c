/*
 * Asks the content service whether the listed client files may join a given server, and returns
 * the parsed verdict. Missing prerequisites, non-success statuses, and network, JSON or timeout
 * failures all give null, while a cancellation requested through the caller's token is rethrown.
 */
using System.Net.Http.Json;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaContent;

/// <summary>
/// HTTP-клиент проверки файлов клиента перед входом на сервер через FT Content API.
/// Ключ сервера передаётся в пути, адрес — из настроек лаунчера, доступ — токен FT.
/// Любая проблема — <c>null</c>: запуск она не тормозит.
/// </summary>
public sealed class HttpJoinAttestationClient(
    HttpClient httpClient,
    ISettingsService settingsService,
    IAccessTokenProvider accessTokenProvider) : IJoinAttestationClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, for both the posted body and
    /// the parsed verdict.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    public async Task<JoinAttestationVerdict?> AttestAsync(
        string serverKey,
        IReadOnlyList<ClientModFile> files,
        CancellationToken cancellationToken)
    {
        // Token and settings are loaded before any request; a blank token or a base URL that is
        // not absolute ends the attempt with null.
        var token = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        var settings = await settingsService.LoadAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token) ||
            !Uri.TryCreate(settings.FtContentApiBaseUrl, UriKind.Absolute, out _))
        {
            return null;
        }

        // The server key is percent-escaped so characters such as '/' stay inside one path
        // segment; the body wraps the list as a single "files" property.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            ApiEndpoint.Build(
                settings.FtContentApiBaseUrl,
                $"servers/{Uri.EscapeDataString(serverKey)}/join-attestation",
                "api/v1/content/me"))
        {
            Content = JsonContent.Create(new { files }, options: Json),
        };
        try
        {
            request.Headers.Authorization = new("Bearer", token);
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // A non-success status returns null without reading the body; a success body of JSON
            // null also yields null.
            return !response.IsSuccessStatusCode
                ? null
                : await response.Content.ReadFromJsonAsync<JoinAttestationVerdict>(Json, cancellationToken);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException &&
            !cancellationToken.IsCancellationRequested)
        {
            // The filter lets a TaskCanceledException caused by the caller's own token escape, so
            // only timeouts and transport or JSON failures are turned into null here.
            return null; // FT Content недоступен — запуск важнее проверки.
        }
    }
}
