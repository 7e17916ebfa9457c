/*
 * Validates the request, fetches the resource manifest as JSON from the launcher API, then accepts
 * it only after the verifier's schema check and signature check both pass. Missing request fields,
 * an empty body and verifier rejections each return their own failure code. Network, timeout and
 * parse errors all collapse into one unavailable code, so callers get a Result instead of an
 * exception for those cases.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.Resources;

/// <summary>
/// Fetches the resource manifest from the launcher API. Every fetched manifest is schema- and
/// signature-verified; non-networking errors carry stable codes.
/// </summary>
public sealed class HttpRemoteResourceManifestService(
    HttpClient httpClient,
    ISettingsService settingsService,
    IResourcePackVerifier verifier) : IRemoteResourceManifestService
{
    /// <summary>
    /// Web defaults read camelCase names case-insensitively, and the string enum converter lets
    /// enum fields arrive as names such as "Stable" rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<Result<ResourcePackManifest>> GetManifestAsync(
        ResourceManifestRequest request,
        CancellationToken cancellationToken)
    {
        // The checks run in order, so a request missing both version and channel reports only the
        // version code.
        if (string.IsNullOrWhiteSpace(request.LauncherVersion))
        {
            return Result<ResourcePackManifest>.Fail("RESOURCE_REQUEST_VERSION_REQUIRED", "Launcher version is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Channel))
        {
            return Result<ResourcePackManifest>.Fail("RESOURCE_REQUEST_CHANNEL_REQUIRED", "Update channel is required.");
        }

        if (string.IsNullOrWhiteSpace(request.Culture))
        {
            return Result<ResourcePackManifest>.Fail("RESOURCE_REQUEST_CULTURE_REQUIRED", "Culture is required.");
        }

        try
        {
            // Settings are loaded on every call, so a changed API base URL takes effect on the
            // next fetch without rebuilding this service.
            var settings = await settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
            var requestUri = ApiEndpoint.Build(
                settings.SyneNixApiBaseUrl,
                BuildManifestPath(request),
                "launcher/api/v1");
            var manifest = await httpClient.GetFromJsonAsync<ResourcePackManifest>(
                requestUri, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (manifest is null)
            {
                return Result<ResourcePackManifest>.Fail("RESOURCE_MANIFEST_EMPTY", "Resource manifest response is empty.");
            }

            // The schema check runs first, so a malformed manifest fails with the verifier's code
            // and never reaches the asynchronous signature check.
            var validation = verifier.ValidateManifest(manifest);
            if (!validation.Success)
            {
                return Result<ResourcePackManifest>.Fail(validation.ErrorCode, validation.ErrorMessage);
            }

            var signature = await verifier.VerifyManifestSignatureAsync(manifest, cancellationToken).ConfigureAwait(false);
            return signature.Success
                ? Result<ResourcePackManifest>.Ok(manifest)
                : Result<ResourcePackManifest>.Fail(signature.ErrorCode, signature.ErrorMessage);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            // TaskCanceledException covers both an HTTP timeout and the caller's own token being
            // cancelled; either way the caller gets this failure rather than an exception.
            return Result<ResourcePackManifest>.Fail("RESOURCE_MANIFEST_UNAVAILABLE", "Resource manifest cannot be loaded.");
        }
    }

    /// <summary>
    /// Each value is trimmed and then percent-escaped, so culture " ru-RU " is sent as "ru-RU" and
    /// a channel "beta&amp;x" becomes "beta%26x" instead of adding a query parameter.
    /// </summary>
    private static string BuildManifestPath(ResourceManifestRequest request)
    {
        var launcherVersion = Uri.EscapeDataString(request.LauncherVersion.Trim());
        var channel = Uri.EscapeDataString(request.Channel.Trim());
        var culture = Uri.EscapeDataString(request.Culture.Trim());
        return $"resources/manifest?launcherVersion={launcherVersion}&channel={channel}&culture={culture}";
    }
}
