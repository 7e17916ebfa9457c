/*
 * Tells the launcher where a server is and whether the player may join, with a reason when denied.
 */
using SyneNix.Core.Models.Catalog;

namespace SyneNix.Core.Models.Launcher;

public sealed record LauncherServerAccess(
    string ServerKey,
    string Name,
    string Address,
    int Port,
    bool IsPrivate,
    bool CanJoin,
    string? DenyReason,
    ServerGame? Game = null);
