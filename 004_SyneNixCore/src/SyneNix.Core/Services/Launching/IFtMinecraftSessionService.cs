/*
 * Issues a Minecraft session result for a client token given as a Guid.
 */
using SyneNix.Core.Models.Launching;

namespace SyneNix.Core.Services.Launching;

public interface IFtMinecraftSessionService
{
    Task<FtMinecraftSessionResult> IssueAsync(Guid clientToken, CancellationToken cancellationToken);
}
