/*
 * Creates tunnel sessions, looks them up by Guid and stops them. GetAsync returns a nullable
 * session, so a lookup may find none.
 */
using SyneNix.Core.Models.Tunnel;

namespace SyneNix.Core.Services.Tunnel;

public interface ITunnelService
{
    Task<TunnelSession> CreateAsync(TunnelRequest request, CancellationToken cancellationToken);

    Task<TunnelSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken);

    Task StopAsync(Guid sessionId, CancellationToken cancellationToken);
}
