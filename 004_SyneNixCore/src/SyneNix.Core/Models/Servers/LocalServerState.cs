/*
 * Local server lifecycle states; an unset value reads as Stopped.
 */
namespace SyneNix.Core.Models.Servers;

public enum LocalServerState
{
    Stopped,
    Installing,
    Starting,
    Running,
    Stopping,
    Crashed,
}
