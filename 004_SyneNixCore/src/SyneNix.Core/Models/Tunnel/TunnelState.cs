/*
 * Tunnel states; an unset value reads as Requested, the zero member.
 */
namespace SyneNix.Core.Models.Tunnel;

public enum TunnelState
{
    Requested,
    Starting,
    Running,
    Failed,
    Stopped,
}
