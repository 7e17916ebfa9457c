/*
 * Holds settable HTTP defaults for the launcher's network clients: a user agent, a 60-second
 * timeout, up to 3 retry attempts, retry delays from 250 ms up to 5 s, and a jitter ratio of 0.2.
 */
using System.Diagnostics;
using System.Net.Http.Headers;

namespace SyneNix.Infrastructure.Composition;

/// <summary>Process-wide HTTP settings shared by every launcher network client.</summary>
public sealed class LauncherHttpClientOptions
{
    public string UserAgent { get; set; } = SyneNix.Core.LauncherVersion.UserAgent;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
    public int MaxRetryAttempts { get; set; } = 3;
    public TimeSpan InitialRetryDelay { get; set; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(5);
    public double RetryJitterRatio { get; set; } = 0.2;
}
