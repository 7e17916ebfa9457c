using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using SyneNix.Infrastructure.Composition;

namespace SyneNix.Infrastructure.Services.Http;

/// <summary>
/// Sends a request again after a transient failure (a network error, 408, 429 or 5xx gateway
/// answers) with exponential backoff and jitter, honouring Retry-After, all capped by
/// <see cref="LauncherHttpClientOptions"/>. Only requests that can be sent twice are retried:
/// idempotent methods and POST, and only when the body is absent or can be buffered — a one-shot
/// stream body (a file upload) is sent once.
/// </summary>
public sealed class ResilientHttpMessageHandler : DelegatingHandler
{
    private static readonly HashSet<HttpStatusCode> TransientCodes =
    [
        HttpStatusCode.RequestTimeout,
        HttpStatusCode.TooManyRequests,
        HttpStatusCode.InternalServerError,
        HttpStatusCode.BadGateway,
        HttpStatusCode.ServiceUnavailable,
        HttpStatusCode.GatewayTimeout,
    ];

    private static readonly HashSet<HttpMethod> ResendableMethods =
    [
        HttpMethod.Get,
        HttpMethod.Head,
        HttpMethod.Options,
        HttpMethod.Put,
        HttpMethod.Delete,
        HttpMethod.Post,
    ];

    private readonly LauncherHttpClientOptions _options;

    public ResilientHttpMessageHandler(IOptions<LauncherHttpClientOptions> options)
    {
        _options = options.Value;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // When retries are off or the request cannot be sent twice, the request makes exactly one
        // pass through.
        if (_options.MaxRetryAttempts <= 0 || !await CanResendAsync(request, cancellationToken))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // The attempt counter counts retries, so with MaxRetryAttempts = 3 the request is sent at
        // most four times.
        for (int attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException) when (attempt < _options.MaxRetryAttempts && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(Backoff(attempt), cancellationToken);
                continue;
            }

            // The final response is returned even when its status is transient, so the caller sees
            // the real status.
            if (attempt >= _options.MaxRetryAttempts || !TransientCodes.Contains(response.StatusCode))
            {
                return response;
            }

            // Retry-After wins over the computed backoff. The old response is disposed before the
            // request is sent again.
            TimeSpan delay = RetryAfter(response) ?? Backoff(attempt);
            response.Dispose();
            await Task.Delay(delay, cancellationToken);
        }
    }

    private static async Task<bool> CanResendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!ResendableMethods.Contains(request.Method))
        {
            return false;
        }

        if (request.Content is null)
        {
            return true;
        }

        if (IsOneShot(request.Content))
        {
            return false;
        }

        // A buffered body is replayed from memory on every attempt.
        await request.Content.LoadIntoBufferAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// A multipart body counts as one-shot if any part, at any depth, is a stream.
    /// </summary>
    private static bool IsOneShot(HttpContent content)
        => content is StreamContent || (content is MultipartContent parts && parts.Any(IsOneShot));

    private TimeSpan Backoff(int attempt)
    {
        // For example, a 1 s initial delay at attempt 2 gives 4 s, capped at MaxRetryDelay. A
        // jitter ratio of 0.2 spreads that to 3.2–4.8 s, and the second cap keeps the jitter from
        // exceeding the maximum.
        double capped = Math.Min(_options.InitialRetryDelay.Ticks * Math.Pow(2, attempt), _options.MaxRetryDelay.Ticks);
        double jitter = 1 + (_options.RetryJitterRatio * ((Random.Shared.NextDouble() * 2) - 1));
        return TimeSpan.FromTicks((long)Math.Min(capped * jitter, _options.MaxRetryDelay.Ticks));
    }

    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? header = response.Headers.RetryAfter;
        // A Retry-After date already in the past gives a negative wait, which is clamped to zero.
        // Long waits are clamped to MaxRetryDelay.
        TimeSpan? wait = header?.Delta ?? (header?.Date - DateTimeOffset.UtcNow);
        return wait is { } value
            ? TimeSpan.FromTicks(Math.Clamp(value.Ticks, 0, _options.MaxRetryDelay.Ticks))
            : null;
    }
}
