/*
 * Downloads a small PNG over HTTPS, or over HTTP only to loopback, and returns its bytes. A bad
 * URL, a failed status or an oversized body returns null, while content that is not a PNG or has
 * more than 262,144 pixels (512 × 512) throws InvalidDataException from ImageSafety.Check.
 */
using System.Net.Http;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.App.Services.Images;

public static class TextureDownload
{
    public const long MaxBytes = 64 * 1024;

    public const long MaxPixels = 262_144;

    public static async Task<byte[]?> GetPngAsync(HttpClient client, string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsAllowed(uri))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // The byte limit is attached as a request option for ResponseLimitHandler in the client
        // pipeline.
        request.Options.Set(ResponseLimitHandler.LimitOption, MaxBytes);

        using var response = await client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // The length is also checked here after reading, so at most 65,536 bytes are returned.
        if (bytes.Length > MaxBytes)
        {
            return null;
        }

        ImageSafety.Check(bytes, new HashSet<ImageKind> { ImageKind.Png }, MaxPixels);
        return bytes;
    }

    public static bool IsAllowed(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
}
