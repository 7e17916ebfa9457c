/*
 * Talks to a remote cloud-saves HTTP API for the signed-in player: it reads the save list and
 * quota, uploads a world zip, downloads one to disk, and deletes one. Every request goes through
 * SendAsync, which gets a bearer token and the configured base URL on each call. SendAsync also
 * turns transport failures and non-success statuses into CloudSaveException, each with a code and
 * a localized message. Uploads stream the file through ProgressStream, so progress is reported as
 * the body is read. Downloads stream to disk while hashing, then check the SHA-256 against a
 * response header or the hash from the save listing.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.CloudSaves;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaContent;

public sealed class HttpCloudSavesClient : ICloudSavesClient
{
    /// <summary>
    /// The cap is 2 × 1024³ = 2,147,483,648 bytes. DownloadAsync checks it against the announced
    /// length and again against the bytes actually received.
    /// </summary>
    public const long MaxDownloadBytes = 2L * 1024 * 1024 * 1024;
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;

    public HttpCloudSavesClient(HttpClient httpClient, ISettingsService settingsService, IAccessTokenProvider accessTokenProvider)
    { this.httpClient = httpClient; this.settingsService = settingsService; this.accessTokenProvider = accessTokenProvider; }

    public async Task<CloudSavesState> GetAsync(CancellationToken cancellationToken)
    {
        // An empty path sends the request to the base URL itself, which returns the state JSON
        // that Parse reads.
        using var response = await SendAsync(HttpMethod.Get, string.Empty, null, cancellationToken);
        return Parse(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public async Task<CloudSaveInfo> UploadAsync(string zipPath, string worldName, string? buildName, string? minecraftVersion, Guid? replaces, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The world parameter is always present, and build, version and replaces are added only
        // when set, because concatenating null adds nothing. For example, world "My World" with
        // only a version "1.20" gives "?world=My%20World&version=1.20". The "D" format writes the
        // GUID as 36 characters with hyphens.
        var path = "?world=" + Uri.EscapeDataString(worldName) +
                   (string.IsNullOrWhiteSpace(buildName) ? null : "&build=" + Uri.EscapeDataString(buildName)) +
                   (string.IsNullOrWhiteSpace(minecraftVersion) ? null : "&version=" + Uri.EscapeDataString(minecraftVersion)) +
                   (replaces is null ? null : "&replaces=" + replaces.Value.ToString("D"));
        // FileShare.Read lets other readers open the zip during the upload. The file length is
        // read here and used both for progress and for Content-Length.
        await using var file = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var content = new StreamContent(new ProgressStream(file, file.Length, progress), 81920);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // The declared length must equal the number of bytes the wrapped stream yields.
        content.Headers.ContentLength = file.Length;
        using var response = await SendAsync(HttpMethod.Post, path, content, cancellationToken);
        // A JSON null body deserializes to null and is reported as invalid_response.
        return ToInfo(await response.Content.ReadFromJsonAsync<SaveResponse>(Json, cancellationToken) ?? throw new CloudSaveException("invalid_response", SyneNix.Core.Localization.Loc.T("FT API вернул пустой ответ.")));
    }

    public async Task DownloadAsync(CloudSaveInfo save, string zipPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the loop below reads the
        // body from the network instead of from a fully buffered copy.
        using var response = await SendAsync(HttpMethod.Get, "/" + save.Id.ToString("D") + "/download", null, cancellationToken, HttpCompletionOption.ResponseHeadersRead);
        var expected = response.Headers.TryGetValues("X-Content-SHA256", out var values) ? values.FirstOrDefault() : null;
        // The hash header wins when present and non-blank; otherwise the hash recorded in the save
        // listing is used.
        expected = string.IsNullOrWhiteSpace(expected) ? save.Sha256 : expected;
        // Without a Content-Length header the size from the listing is used, and the cap is
        // checked before any file is created.
        var total = response.Content.Headers.ContentLength ?? save.SizeBytes;
        if (total > MaxDownloadBytes) throw new CloudSaveException("too_large", SyneNix.Core.Localization.Loc.T("Мир в облаке слишком большой."));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
        {
            var buffer = new byte[81920];
            long written = 0;
            // The limit is also enforced on the bytes actually received, because the announced
            // length may be missing or differ from the real body.
            while (true)
            {
                var count = await source.ReadAsync(buffer, cancellationToken);
                if (count == 0) break;
                written += count;
                if (written > MaxDownloadBytes) throw new CloudSaveException("too_large", SyneNix.Core.Localization.Loc.T("Мир в облаке слишком большой."));
                hash.AppendData(buffer, 0, count);
                await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                // The fraction is clamped to 1, so 150 MB received against an announced 100 MB
                // reports 1.0. Progress is skipped when total is 0 or less, which avoids dividing
                // by zero.
                if (total > 0) progress?.Report(Math.Min(1, (double)written / total));
            }
        }
        // Lowercase hex is compared case-insensitively, so a hash the server sends in uppercase
        // still matches.
        if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), expected, StringComparison.OrdinalIgnoreCase))
            throw new CloudSaveException("hash_mismatch", SyneNix.Core.Localization.Loc.T("Мир скачался повреждённым. Попробуйте ещё раз."));
    }

    /// <summary>
    /// A 404 is accepted, so deleting a save that is already gone completes without error. The
    /// response body is not used and is disposed at once.
    /// </summary>
    public async Task DeleteAsync(Guid saveId, CancellationToken cancellationToken)
    { using var response = await SendAsync(HttpMethod.Delete, "/" + saveId.ToString("D"), null, cancellationToken, allowNotFound: true); }

    public static CloudSavesState Parse(string json)
    {
        // With web defaults, property names match case-insensitively in camelCase. A literal JSON
        // null becomes invalid_response.
        var response = JsonSerializer.Deserialize<StateResponse>(json, Json) ?? throw new CloudSaveException("invalid_response", SyneNix.Core.Localization.Loc.T("FT API вернул пустой ответ."));
        // When the quota is missing, every limit and usage counter becomes zero.
        var quota = response.Quota ?? new QuotaResponse(0, 0, 0, 0, 0);
        return new CloudSavesState(response.Enabled,
            new CloudSaveQuota(quota.MaxSaves, quota.MaxSaveBytes, quota.MaxBytes, quota.UsedSaves, quota.UsedBytes),
            (response.Saves ?? []).Where(save => save.Id != Guid.Empty && !string.IsNullOrWhiteSpace(save.WorldName)).Select(ToInfo).ToArray());
    }

    /// <summary>
    /// Unknown or null codes fall back to a generic message that carries the status. For example, a
    /// null code with 500 gives the message containing "HTTP 500".
    /// </summary>
    public static string Describe(string? code, int status) => code switch
    {
        "cloud_access_required" => SyneNix.Core.Localization.Loc.T("Облачное хранилище доступно только участникам тестирования. Обратитесь к администратору."),
        "cloud_save_slots_full" => SyneNix.Core.Localization.Loc.T("В облаке уже максимум миров. Удалите один или замените его."),
        "cloud_save_quota_full" => SyneNix.Core.Localization.Loc.T("Место в облаке закончилось. Удалите мир из облака или замените его."),
        "cloud_storage_full" => SyneNix.Core.Localization.Loc.T("Облако FT сейчас заполнено. Попробуйте позже."),
        "cloud_save_too_large" => SyneNix.Core.Localization.Loc.T("Мир слишком большой для облака."),
        "cloud_save_not_a_world" => SyneNix.Core.Localization.Loc.T("Сервер не принял архив: это не мир Minecraft."),
        "cloud_save_upload_limit" => SyneNix.Core.Localization.Loc.T("Сегодня загружено слишком много миров. Попробуйте завтра."),
        "cloud_save_download_limit" => SyneNix.Core.Localization.Loc.T("Сегодня скачано слишком много миров. Попробуйте завтра."),
        "cloud_saves_disabled" => SyneNix.Core.Localization.Loc.T("Облачные сохранения сейчас выключены."),
        "cloud_save_not_found" => SyneNix.Core.Localization.Loc.T("Этого мира в облаке уже нет."),
        "rate_limited" => SyneNix.Core.Localization.Loc.T("Слишком часто. Подождите немного и попробуйте снова."),
        _ => SyneNix.Core.Localization.Loc.F("FT API отклонил запрос об облачном мире (HTTP {0}).", status),
    };

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, bool allowNotFound = false)
    {
        // The token and settings are fetched on every call, so a refreshed token or a changed base
        // URL applies to the next request. A blank token throws sign_in_required before any
        // network access.
        var token = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token)) throw new CloudSaveException("sign_in_required", SyneNix.Core.Localization.Loc.T("Войдите в FT-аккаунт."));
        // Trimming the trailing slash lets paths that start with "/" or "?" be appended directly.
        var baseUrl = ApiEndpoint.Build((await settingsService.LoadAsync(cancellationToken)).FtContentApiBaseUrl, "cloud-saves", "api/v1/player").AbsoluteUri.TrimEnd('/');
        using var request = new HttpRequestMessage(method, baseUrl + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        // A TaskCanceledException while the caller's token is not cancelled is treated as a
        // timeout. A cancellation by the caller propagates unchanged.
        try { response = await httpClient.SendAsync(request, completion, cancellationToken); }
        catch (HttpRequestException) { throw new CloudSaveException("network", SyneNix.Core.Localization.Loc.T("Нет связи с FT. Проверьте подключение.")); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new CloudSaveException("timeout", SyneNix.Core.Localization.Loc.T("FT не ответил вовремя. Проверьте подключение и попробуйте снова.")); }
        // On success, or on an allowed 404, the response is returned undisposed, and the caller
        // owns it through its own using.
        if (response.IsSuccessStatusCode || (allowNotFound && response.StatusCode == System.Net.HttpStatusCode.NotFound)) return response;
        var status = (int)response.StatusCode;
        // The error body is read before the response is disposed. When it has no code, the code
        // becomes "http_" plus the status, such as "http_503".
        var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
        response.Dispose();
        throw new CloudSaveException(problem.Code ?? "http_" + status, Describe(problem.Code, status));
    }

    /// <summary>
    /// A null world name or hash becomes an empty string.
    /// </summary>
    private static CloudSaveInfo ToInfo(SaveResponse save) => new(save.Id, save.WorldName ?? "", save.BuildName, save.MinecraftVersion, save.SizeBytes, save.Sha256 ?? "", save.UpdatedAt);

    /// <summary>
    /// A forward-only, read-only wrapper that counts the bytes pulled through it and reports them
    /// as a fraction of the given total.
    /// </summary>
    private sealed class ProgressStream(Stream inner, long total, IProgress<double>? progress) : Stream
    {
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => total;
        /// <summary>
        /// Position reports the bytes read so far. It cannot be set, because the stream does not
        /// seek.
        /// </summary>
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => Report(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => Report(await inner.ReadAsync(buffer, cancellationToken));
        /// <summary>
        /// The array overload forwards to the Memory overload, so both async read paths count bytes
        /// through Report.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        /// <summary>
        /// The clamp and the positive-total guard work the same way as in the download loop.
        /// </summary>
        private int Report(int read) { _read += read; if (total > 0) progress?.Report(Math.Min(1, (double)_read / total)); return read; }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private sealed record StateResponse(bool Enabled, QuotaResponse? Quota, List<SaveResponse>? Saves);
    private sealed record QuotaResponse(int MaxSaves, long MaxSaveBytes, long MaxBytes, int UsedSaves, long UsedBytes);
    private sealed record SaveResponse(Guid Id, string? WorldName, string? BuildName, string? MinecraftVersion, long SizeBytes, string? Sha256, DateTimeOffset UpdatedAt);
    /// <summary>
    /// A single shared options instance is used both for parsing the state and for reading upload
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
