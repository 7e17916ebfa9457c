/*
 * Turns an HTTP error response into a flat problem value. It reads the status and the Retry-After
 * header first, then the optional code, title and traceId fields from a JSON object body; a
 * missing, unreadable or non-object body leaves those fields null. The remaining members build
 * user-facing text from this value through UserFacingError and Loc.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;

namespace SyneNix.Infrastructure.Services.External;

/// <summary>
/// The API's flat Problem contract, captured once at the boundary.
/// </summary>
public sealed record FtApiProblem(
    int Status,
    string? Code,
    string? Title,
    string? TraceId,
    TimeSpan? RetryAfter)
{
    public static async Task<FtApiProblem> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(response);
        var headerDelta = response.Headers.RetryAfter?.Delta;
        // A Retry-After delta wins. An absolute date becomes the time left from now, which is
        // negative if that date has already passed.
        var retryAfter = headerDelta ?? (response.Headers.RetryAfter?.Date is { } date
            ? date - DateTimeOffset.UtcNow
            : (TimeSpan?)null);
        string? code = null, title = null, traceId = null;
        // Read, HTTP and JSON failures are swallowed, so a problem value is still returned with
        // the status and any Retry-After value already read.
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(content))
            {
                using var document = JsonDocument.Parse(content);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    code = ReadString(document.RootElement, "code");
                    title = ReadString(document.RootElement, "title");
                    traceId = ReadString(document.RootElement, "traceId");
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or HttpRequestException) { }
        return new FtApiProblem((int)response.StatusCode, code, title, traceId, retryAfter);
    }

    public string? Reference
    {
        get
        {
            if (string.IsNullOrWhiteSpace(TraceId))
                return null;

            // A four-part dash-separated id whose second part is 32 characters, such as "00-<32
            // chars>-<16 chars>-01", yields only that middle part. Any other shape returns the
            // whole trace id.
            var parts = TraceId.Split('-');
            return parts.Length == 4 && parts[1].Length == 32 ? parts[1] : TraceId;
        }
    }

    /// <summary>
    /// Only 5xx and 429 get a generic message; other statuses return null so callers can show their
    /// own text.
    /// </summary>
    public string? GenericMessage() =>
        Status >= 500 || Status == 429
            ? UserFacingError.ForStatus(Status, Reference, RetryAfter)
            : null;

    /// <summary>
    /// For every status this ends in UserFacingError.ForStatus with the same arguments, so it never
    /// returns null.
    /// </summary>
    public string Describe() =>
        GenericMessage() ?? UserFacingError.ForStatus(Status, Reference, RetryAfter);

    /// <summary>
    /// The reference is appended only for 5xx responses that have a non-blank trace id.
    /// </summary>
    public string WithReference(string message) =>
        Status >= 500 && Reference is { } reference
            ? Loc.F("{0} Код обращения: {1}.", message, reference)
            : message;

    /// <summary>
    /// Non-string values, such as a numeric code, count as absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
