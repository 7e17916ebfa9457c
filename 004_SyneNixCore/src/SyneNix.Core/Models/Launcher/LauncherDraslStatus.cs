/*
 * Immutable record telling whether a Drasl link is required or present and whether Minecraft may
 * launch.
 */
namespace SyneNix.Core.Models.Launcher;

public sealed record LauncherDraslStatus(
    bool RequiresDraslLink,
    bool IsLinked,
    bool CanLaunchMinecraft,
    string? StatusCode,
    string? Reason,
    Guid? DraslPlayerUuid,
    string? DraslPlayerName,
    string? LinkUrl);
