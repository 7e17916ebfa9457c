/*
 * Implements the access token provider so that every request for a token completes at once with a
 * null token.
 */
using SyneNix.Core.Services.Auth;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

public sealed class AnonymousAccessTokenProvider : IAccessTokenProvider
{
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<string?>(null);
    }
}
