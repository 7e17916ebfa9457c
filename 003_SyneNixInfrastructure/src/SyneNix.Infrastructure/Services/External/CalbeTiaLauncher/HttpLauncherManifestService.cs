/*
 * Fetches launcher manifests, manifest signing keys and link status from a remote HTTP API and
 * maps the JSON onto the core launcher models. Each public method loads settings first and then
 * calls one shared GET helper, which builds the URL from the configured base address, adds a
 * bearer token when one is given, and returns the deserialized value together with the raw
 * response bytes. The manifest methods pass those bytes to ReadRawPayload, so the signed payload
 * object is kept as its original JSON text next to the mapped model. Mapping turns content items
 * into per-file artifacts, numbers the Java arguments, and decides per-server access from the
 * personal access list or from server status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneNix.Core;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

public sealed class HttpLauncherManifestService : ILauncherManifestService
{
    /// <summary>
    /// Web defaults match camelCase JSON names case-insensitively, so the records below bind
    /// without attributes. The key-set records are the exception: they name their short JWK fields
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;

    public HttpLauncherManifestService(HttpClient httpClient, ISettingsService settingsService)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
    }

    public async Task<LauncherManifest?> GetPublicManifestAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        // No token is sent, so MapManifest receives no link status and no access list. Every
        // server's access then falls back to its status string, and the signed JSON is read from
        // the top-level "payload" property.
        var envelopeResponse = await GetFromLauncherApiAsync<LauncherManifestEnvelope>(settings, "launcher/manifest", null, cancellationToken).ConfigureAwait(false);
        return envelopeResponse is null ? null : MapManifest(envelopeResponse.Value, null, null, ReadRawPayload(envelopeResponse.Body, "payload"));
    }

    public async Task<IReadOnlyList<LauncherManifestKey>> GetManifestKeysAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var keys = await GetFromLauncherApiAsync<LauncherManifestPublicKeySet>(settings, "launcher/manifest/keys", null, cancellationToken).ConfigureAwait(false);
        // A 404 yields an empty array, not null. Each JWK entry is converted to PEM by MapKey.
        return keys?.Value.Keys.Select(MapKey).ToArray() ?? Array.Empty<LauncherManifestKey>();
    }

    public async Task<LauncherManifest?> GetPersonalManifestAsync(string accessToken, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var response = await GetFromLauncherApiAsync<LauncherPersonalManifestResponse>(settings, "launcher/manifest/me", accessToken, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return null;
        }

        var payload = response.Value;
        // The personal response nests the signed envelope under "manifest", so the raw payload
        // path is manifest.payload rather than the top-level payload used by the public manifest.
        return MapManifest(payload.Manifest, MapDraslStatus(payload.DraslStatus), payload.ServerAccess, ReadRawPayload(response.Body, "manifest", "payload"));
    }

    public async Task<LauncherDraslStatus?> GetDraslStatusAsync(string accessToken, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var status = await GetFromLauncherApiAsync<LauncherPlayerDraslStatusManifest>(settings, "launcher/drasl/status", accessToken, cancellationToken).ConfigureAwait(false);
        return status is null ? null : MapDraslStatus(status.Value);
    }

    /// <summary>
    /// Returns null only for 404. Any other non-success status throws HttpRequestException from
    /// EnsureSuccessStatusCode.
    /// </summary>
    private async Task<ApiResponse<T>?> GetFromLauncherApiAsync<T>(LauncherSettings settings, string relativePath, string? accessToken, CancellationToken cancellationToken)
        where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiEndpoint.Build(settings.SyneNixApiBaseUrl, relativePath, "launcher/api/v1"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd($"{LauncherVersion.UserAgent} (+https://launcher.example)");
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        // Both request and response are disposed at the end of the method, which is why the body
        // is copied into a byte array before returning.
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // The body is read once as bytes and both deserialized and kept, so ReadRawPayload can
        // re-parse the exact text later without a second request.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var payload = JsonSerializer.Deserialize<T>(body, JsonOptions);
        // A body that is the JSON literal null deserializes to null and is turned into a
        // JsonException instead of a null result, keeping null reserved for 404.
        return payload is null ? throw new JsonException($"FT Launcher API returned an empty {relativePath} response.") : new ApiResponse<T>(payload, body);
    }

    private sealed record ApiResponse<T>(T Value, byte[] Body);

    /// <summary>
    /// Walks the named properties one level at a time. For path ("manifest","payload") on
    /// {"manifest":{"payload":{...}}}, it returns the inner object's raw text. A missing step, a
    /// non-object step, or a final value that is not an object gives null. Malformed JSON throws
    /// from JsonDocument.Parse.
    /// </summary>
    private static string? ReadRawPayload(byte[] body, params string[] path)
    {
        using var document = JsonDocument.Parse(body);
        var element = document.RootElement;
        foreach (var property in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out element))
            {
                return null;
            }
        }

        return element.ValueKind == JsonValueKind.Object ? element.GetRawText() : null;
    }

    /// <summary>
    /// PayloadDigest becomes the manifest's identifier, and KeyId and Signature are joined as
    /// "kid:signature" in MapManifest.
    /// </summary>
    private sealed record LauncherManifestEnvelope(
        string KeyId,
        string Algorithm,
        string PayloadDigest,
        string Signature,
        LauncherManifestPayload Payload);

    private sealed record LauncherManifestPayload(
        int SchemaVersion,
        string Environment,
        DateTimeOffset GeneratedAt,
        LauncherDraslManifest Drasl,
        LauncherClientManifest Launcher,
        LauncherContentManifest Content,
        IReadOnlyList<LauncherServerManifest> Servers);

    private sealed record LauncherDraslManifest(
        string BaseUrl,
        string AuthHost,
        string AccountHost,
        string ProfilesHost,
        string SessionHost,
        string ServicesHost,
        string AuthlibInjectorUrl,
        IReadOnlyList<string> JavaArguments);

    private sealed record LauncherClientManifest(JsonElement Configuration);

    private sealed record LauncherContentManifest(
        IReadOnlyList<LauncherContentItemManifest> Assemblies,
        IReadOnlyList<LauncherContentItemManifest> Modpacks,
        IReadOnlyList<LauncherContentItemManifest> Mods,
        IReadOnlyList<LauncherContentItemManifest> Plugins,
        IReadOnlyList<LauncherContentItemManifest> Customizations);

    /// <summary>
    /// Required here applies to every file of the item; MapManifest ORs it with each file's own
    /// flag.
    /// </summary>
    private sealed record LauncherContentItemManifest(
        string ContentKey,
        string Type,
        string DisplayName,
        string Version,
        bool Required,
        string? MinecraftVersion,
        string? Loader,
        string? ModpackKey,
        IReadOnlyList<LauncherContentFileManifest> Files,
        IReadOnlyList<string> Dependencies,
        IReadOnlyList<string> OptionalDependencies,
        IReadOnlyList<string> ConflictsWith,
        JsonElement Manifest,
        DateTimeOffset UpdatedAt);

    private sealed record LauncherContentFileManifest(
        string Path,
        string Url,
        string Sha256,
        long Size,
        bool Required,
        string? Kind);

    /// <summary>
    /// Game has a default value, so a response without it still binds and maps to null.
    /// </summary>
    private sealed record LauncherServerManifest(
        string ServerKey,
        string DisplayName,
        string? Address,
        string Status,
        JsonElement Metadata,
        IReadOnlyList<LauncherServerConfigurationManifest> Configurations,
        DateTimeOffset UpdatedAt,
        SyneNix.Core.Models.Catalog.ServerGame? Game = null);

    private sealed record LauncherServerConfigurationManifest(string ConfigKey, int Version, JsonElement Configuration, DateTimeOffset UpdatedAt);

    private sealed record LauncherPersonalManifestResponse(
        LauncherManifestEnvelope Manifest,
        LauncherPlayerManifest Player,
        LauncherPlayerDraslStatusManifest DraslStatus,
        IReadOnlyList<LauncherPlayerConfigurationManifest> Configurations,
        IReadOnlyList<LauncherServerAccessManifest> ServerAccess);

    private sealed record LauncherPlayerManifest(
        Guid PlayerId,
        string UserName,
        string DisplayName,
        JsonElement ProfileMetadata,
        DateTimeOffset? LastLoginAt);

    private sealed record LauncherPlayerDraslStatusManifest(
        bool RequiresDraslLink,
        bool IsLinked,
        bool CanLaunchMinecraft,
        string StatusCode,
        string? Reason,
        Guid? DraslPlayerUuid,
        string? DraslPlayerName,
        string? DraslUserId,
        string? DraslUserName,
        string? SyncState,
        string? LinkUrl,
        DateTimeOffset? LastSyncedAt);

    private sealed record LauncherPlayerConfigurationManifest(string Scope, string ConfigKey, int Version, JsonElement Configuration, DateTimeOffset UpdatedAt);
    private sealed record LauncherServerAccessManifest(string ServerKey, bool HasAccess);

    /// <summary>
    /// Shared by the public and personal paths. The last three arguments are null for the public
    /// manifest.
    /// </summary>
    private static LauncherManifest MapManifest(
        LauncherManifestEnvelope envelope,
        LauncherDraslStatus? draslStatus,
        IReadOnlyList<LauncherServerAccessManifest>? serverAccess,
        string? signedPayloadJson)
    {
        var payload = envelope.Payload;
        // ToDictionary throws ArgumentException if the access list repeats a ServerKey. With no
        // list, an empty dictionary makes every lookup miss.
        var accessByServer = serverAccess?.ToDictionary(x => x.ServerKey, StringComparer.Ordinal)
            ?? new Dictionary<string, LauncherServerAccessManifest>(StringComparer.Ordinal);
        // Each file of each item becomes one artifact. For item Type "mod", ContentKey "alpha" and
        // file Path "mods/a.jar", the id is "mod:alpha:mods/a.jar". The artifact is required when
        // either the item or the file is marked required.
        var artifacts = FlattenContent(payload.Content)
            .SelectMany(item => item.Files.Select(file => new LauncherArtifact(
                $"{item.Type}:{item.ContentKey}:{file.Path}",
                item.Type,
                file.Path,
                file.Url ?? string.Empty,
                file.Size,
                file.Sha256,
                item.Required || file.Required,
                item.ContentKey,
                item.Version,
                file.Kind)))
            .ToArray();
        // Keys are numbered from 1 in list order. ["-Xmx2G","-Dx=y"] becomes arg1=-Xmx2G and
        // arg2=-Dx=y, so the keys never collide.
        var javaArgs = payload.Drasl.JavaArguments
            .Select((argument, index) => new KeyValuePair<string, string>($"arg{index + 1}", argument))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Only these four Drasl values are copied. AccountHost, ProfilesHost and ServicesHost are
        // not placed in the client configuration.
        var clientConfig = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["drasl.baseUrl"] = payload.Drasl.BaseUrl,
            ["drasl.authHost"] = payload.Drasl.AuthHost,
            ["drasl.sessionHost"] = payload.Drasl.SessionHost,
            ["drasl.authlibInjectorUrl"] = payload.Drasl.AuthlibInjectorUrl,
        };

        return new LauncherManifest(
            envelope.PayloadDigest,
            payload.Environment,
            ReadString(payload.Launcher.Configuration, "version") ?? payload.GeneratedAt.ToString("yyyyMMddHHmmss"),
            payload.GeneratedAt,
            $"{envelope.KeyId}:{envelope.Signature}",
            artifacts,
            clientConfig,
            javaArgs,
            payload.Servers.Select(server => MapServerAccess(server, accessByServer)).ToArray(),
            draslStatus,
            signedPayloadJson);
    }

    /// <summary>
    /// The concatenation order (assemblies, modpacks, mods, plugins, customizations) fixes the
    /// order of the artifact array.
    /// </summary>
    private static IEnumerable<LauncherContentItemManifest> FlattenContent(LauncherContentManifest content)
        => content.Assemblies.Concat(content.Modpacks).Concat(content.Mods).Concat(content.Plugins).Concat(content.Customizations);

    private static LauncherServerAccess MapServerAccess(LauncherServerManifest server, IReadOnlyDictionary<string, LauncherServerAccessManifest> accessByServer)
    {
        // Prefers the explicit Address, then a non-blank metadata "address" string. An empty
        // result yields an empty host and port 25565.
        var address = SplitAddress(server.Address ?? ReadString(server.Metadata, "address") ?? string.Empty);
        // An entry from the personal access list wins. Without one, access is granted only when
        // Status equals "active", ignoring case, for example "Active" or "ACTIVE".
        var hasAccess = accessByServer.TryGetValue(server.ServerKey, out var access) && access is not null
            ? access.HasAccess
            : string.Equals(server.Status, "active", StringComparison.OrdinalIgnoreCase);
        return new LauncherServerAccess(
            server.ServerKey,
            server.DisplayName,
            address.host,
            address.port,
            ReadBool(server.Metadata, "private", false),
            hasAccess,
            hasAccess ? null : "Access is not granted by the launcher manifest.",
            server.Game);
    }

    /// <summary>
    /// Copies a subset of fields. DraslUserId, DraslUserName, SyncState and LastSyncedAt are not
    /// carried into the core model.
    /// </summary>
    private static LauncherDraslStatus MapDraslStatus(LauncherPlayerDraslStatusManifest status)
        => new(
            status.RequiresDraslLink,
            status.IsLinked,
            status.CanLaunchMinecraft,
            status.StatusCode,
            status.Reason,
            status.DraslPlayerUuid,
            status.DraslPlayerName,
            status.LinkUrl);

    private sealed record LauncherManifestPublicKeySet([property: JsonPropertyName("keys")] IReadOnlyCollection<LauncherManifestPublicKey> Keys);

    private sealed record LauncherManifestPublicKey(
        [property: JsonPropertyName("kty")] string KeyType,
        [property: JsonPropertyName("use")] string Use,
        [property: JsonPropertyName("kid")] string KeyId,
        [property: JsonPropertyName("alg")] string Algorithm,
        [property: JsonPropertyName("n")] string Modulus,
        [property: JsonPropertyName("e")] string Exponent);

    /// <summary>
    /// Rebuilds an RSA public key from the base64url modulus and exponent of the JWK and exports it
    /// as SubjectPublicKeyInfo PEM. Invalid base64 throws FormatException from Base64UrlDecode.
    /// </summary>
    private static LauncherManifestKey MapKey(LauncherManifestPublicKey key)
    {
        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Base64UrlDecode(key.Modulus),
            Exponent = Base64UrlDecode(key.Exponent),
        });

        return new LauncherManifestKey(
            key.KeyId,
            key.Algorithm,
            rsa.ExportSubjectPublicKeyInfoPem(),
            DateTimeOffset.MinValue,
            null);
    }

    /// <summary>
    /// Splits on the last colon. "host:25570" gives ("host", 25570). "host", "host:", ":25570" and
    /// "host:abc" are returned whole with port 25565, because the colon must be neither first nor
    /// last and the tail must parse as an integer.
    /// </summary>
    private static (string host, int port) SplitAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return (string.Empty, 25565);
        }

        // Trimming first means "  host:25570 " still splits, and the returned host carries no
        // surrounding spaces.
        var value = address.Trim();
        var index = value.LastIndexOf(':');
        return index > 0 && index < value.Length - 1 && int.TryParse(value[(index + 1)..], out var port)
            ? (value[..index], port)
            : (value, 25565);
    }

    /// <summary>
    /// Returns a trimmed string, or null when the element is not an object, the property is missing
    /// or not a string, or the value is blank after trimming.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() is { Length: > 0 } text ? text : null
            : null;

    /// <summary>
    /// A missing property or a non-boolean value, such as "true" as a string, returns the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement element, string propertyName, bool fallback)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => fallback,
            }
            : fallback;

    /// <summary>
    /// Turns base64url into standard base64 and restores padding. Length 6 gets (4 - 2) % 4 = 2 '='
    /// characters, and length 4 such as "AQAB" gets (4 - 0) % 4 = 0.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(normalized);
    }
}
