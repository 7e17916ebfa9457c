/*
 * Uploads a text log to one of several public paste services and returns a link to the new paste.
 * UploadAsync trims and lowercases the service name, then dispatches to a per-service method that
 * posts through the injected HttpClient. Each method throws on a non-success status through
 * EnsureSuccessStatusCode. mclo.gs and 0x0 return the link themselves, while paste.gg and hastebin
 * return an id that is joined onto a fixed base address. An unknown name throws
 * NotSupportedException, and the API token is used only by paste.gg and hastebin, and only when it
 * is not blank.
 */
using SyneNix.Core.Services.Updates;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

public sealed class HttpPasteService(HttpClient httpClient) : IPasteService
{
    public async Task<string> UploadAsync(string serviceName, string title, string content,
        string apiToken, CancellationToken cancellationToken)
    {
        // Matching is case- and space-insensitive, so " MCLOGS " selects mclo.gs; "0x0" and
        // "0x0.st" are aliases for the same upload.
        return serviceName.Trim().ToLowerInvariant() switch
        {
            "mclogs" or "mclo.gs" => await UploadMcLogsAsync(content, cancellationToken),
            "0x0" or "0x0.st" => await Upload0x0Async(content, cancellationToken),
            "paste.gg" => await UploadPasteGgAsync(title, content, apiToken, cancellationToken),
            "hastebin" => await UploadHastebinAsync(content, apiToken, cancellationToken),
            _ => throw new NotSupportedException($"Paste service '{serviceName}' is not supported.")
        };
    }

    private async Task<string> UploadMcLogsAsync(string content, CancellationToken cancellationToken)
    {
        // mclo.gs receives the log as a single URL-encoded form field named "content".
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["content"] = content });
        using var response = await httpClient.PostAsync("https://api.mclo.gs/1/log", form, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A missing or non-string "url" property ends in InvalidOperationException rather than a
        // null return.
        if (document.RootElement.TryGetProperty("url", out var url) &&
            url.ValueKind == JsonValueKind.String)
        {
            return url.GetString()!;
        }

        throw new InvalidOperationException("mclo.gs did not return paste URL.");
    }

    private async Task<string> Upload0x0Async(string content, CancellationToken cancellationToken)
    {
        // 0x0 expects a multipart file part named "file", so the log is sent as a UTF-8 text file
        // called latest.log.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(content, Encoding.UTF8, "text/plain"), "file", "latest.log" }
        };
        using var response = await httpClient.PostAsync("https://0x0.st", form, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The response body is the paste link as plain text, and Trim removes surrounding
        // whitespace such as a trailing newline.
        return (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
    }

    private async Task<string> UploadPasteGgAsync(string title, string content, string apiToken,
        CancellationToken cancellationToken)
    {
        // The paste is created as unlisted, with one text file named latest.log and the caller's
        // title as the paste name.
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.paste.gg/v1/pastes")
        {
            Content = JsonContent.Create(new
            {
                name = title,
                visibility = "unlisted",
                files = new[]
                {
                    new
                    {
                        name = "latest.log",
                        content = new { format = "text", value = content }
                    }
                }
            })
        };
        if (!string.IsNullOrWhiteSpace(apiToken))
        {
            // paste.gg takes the token under the "Key" scheme, unlike hastebin's "Bearer".
            request.Headers.Authorization = new AuthenticationHeaderValue("Key", apiToken);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A missing "result" or "id" property throws KeyNotFoundException. The link always uses
        // the anonymous path, even when a token was sent.
        var id = document.RootElement.GetProperty("result").GetProperty("id").GetString();
        return $"https://paste.gg/p/anonymous/{id}";
    }

    private async Task<string> UploadHastebinAsync(string content, string apiToken,
        CancellationToken cancellationToken)
    {
        // hastebin receives the raw log as the request body, not as a form.
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://hastebin.com/documents")
        {
            Content = new StringContent(content, Encoding.UTF8, "text/plain")
        };
        if (!string.IsNullOrWhiteSpace(apiToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // A missing "key" property throws KeyNotFoundException, and the key becomes the last
        // segment of the returned link.
        var id = document.RootElement.GetProperty("key").GetString();
        return $"https://hastebin.com/{id}";
    }
}
