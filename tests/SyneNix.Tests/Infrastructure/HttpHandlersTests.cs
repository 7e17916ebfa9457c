/*
 * Tests the launcher's HTTP handlers. ResilientHttpMessageHandler is wrapped around Answering, a
 * handler that counts calls and builds each response from the call number. This checks how many
 * times a request is sent and how long the handler waits between tries. A third test registers
 * response limits on a named client from IHttpClientFactory. It checks that a per-request limit
 * set in the request options rejects a larger body, while a request without that option passes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SyneNix.Infrastructure.Composition;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.Tests.Infrastructure;

public sealed class HttpHandlersTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task TransientAnswersAreRetriedUntilTheAttemptsRunOut()
    {
        // Answers 503 on the first call and 200 after that, so one retry is enough and there are
        // two calls in total.
        Answering flaky = new(call => call == 1 ? Status(HttpStatusCode.ServiceUnavailable) : Status(HttpStatusCode.OK));
        using (HttpResponseMessage response = await Retrying(flaky, TimeSpan.Zero).GetAsync("http://test/", None))
        {
            Assert.Equal((HttpStatusCode.OK, 2), (response.StatusCode, flaky.Calls));
        }

        // With MaxRetryAttempts = 2, a service that never recovers is called 1 + 2 = 3 times, and
        // the last 503 is returned rather than thrown.
        Answering down = new(_ => Status(HttpStatusCode.ServiceUnavailable));
        using (HttpResponseMessage response = await Retrying(down, TimeSpan.Zero).GetAsync("http://test/", None))
        {
            Assert.Equal((HttpStatusCode.ServiceUnavailable, 3), (response.StatusCode, down.Calls));
        }

        // A POST with a stream body is sent only once and not retried, even though the GETs above
        // retry on the same 503.
        Answering upload = new(_ => Status(HttpStatusCode.ServiceUnavailable));
        using (HttpResponseMessage response = await Retrying(upload, TimeSpan.Zero)
                   .PostAsync("http://test/", new StreamContent(new MemoryStream([1, 2, 3])), None))
        {
            Assert.Equal(1, upload.Calls);
        }
    }

    [Fact]
    public async Task RetryAfterIsWaitedForUpToTheMaximumDelay()
    {
        // Every response carries a 30-second Retry-After, and only the first one is 429.
        Answering busy = new(call =>
        {
            HttpResponseMessage response = Status(call == 1 ? HttpStatusCode.TooManyRequests : HttpStatusCode.OK);
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return response;
        });
        Stopwatch watch = Stopwatch.StartNew();

        using HttpResponseMessage response = await Retrying(busy, TimeSpan.FromMilliseconds(300)).GetAsync("http://test/", None);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The 300 ms MaxRetryDelay caps the 30-second Retry-After, so the wait falls between 250
        // ms and 10 s instead of lasting 30 s.
        Assert.InRange(watch.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ALimitedResponseOverTheLimitIsRefusedAndOthersPass()
    {
        ServiceCollection services = new();
        // AddResponseLimits brings ResponseLimitHandler into the named client, whose primary
        // handler always returns a 100-byte body.
        services.AddResponseLimits();
        services.AddHttpClient("test").ConfigurePrimaryHttpMessageHandler(() => new Answering(_ =>
        {
            HttpResponseMessage response = Status(HttpStatusCode.OK);
            response.Content = new ByteArrayContent(new byte[100]);
            return response;
        }));
        HttpClient client = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("test");

        using HttpRequestMessage limited = new(HttpMethod.Get, "http://test/");
        // A 10-byte limit against the 100-byte body makes the send throw HttpRequestException.
        limited.Options.Set(ResponseLimitHandler.LimitOption, 10L);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync(limited, None));

        using HttpResponseMessage free = await client.GetAsync("http://test/", None);
        Assert.Equal(100, (await free.Content.ReadAsByteArrayAsync(None)).Length);
    }

    /// <summary>
    /// A zero InitialRetryDelay and no jitter keep retry timing predictable, and maxDelay is the
    /// cap that the Retry-After test relies on.
    /// </summary>
    private static HttpClient Retrying(HttpMessageHandler inner, TimeSpan maxDelay)
        => new(new ResilientHttpMessageHandler(Options.Create(new LauncherHttpClientOptions
        {
            MaxRetryAttempts = 2,
            InitialRetryDelay = TimeSpan.Zero,
            MaxRetryDelay = maxDelay,
            RetryJitterRatio = 0,
        }))
        {
            InnerHandler = inner,
        });

    private static HttpResponseMessage Status(HttpStatusCode code) => new(code) { Content = new ByteArrayContent([]) };

    private sealed class Answering(Func<int, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Calls is incremented before the delegate runs, so the first call is numbered 1.
        /// </summary>
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(++Calls));
    }
}
