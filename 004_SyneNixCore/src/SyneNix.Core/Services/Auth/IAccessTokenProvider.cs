/*
 * Supplies an access token asynchronously; the result is nullable, so callers must handle null.
 */
namespace SyneNix.Core.Services.Auth;

public interface IAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken);
}
