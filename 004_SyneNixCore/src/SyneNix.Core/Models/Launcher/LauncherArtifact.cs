/*
 * Describes one launcher download, with its expected size and SHA-256 hash.
 */
namespace SyneNix.Core.Models.Launcher;

/// <summary>
/// 供客户端启动器下载的构件。公开 URL 为空时需要下载 ticket。
/// </summary>
public sealed record LauncherArtifact(
    string Id,
    string Type,
    string FileName,
    string DownloadUrl,
    long SizeBytes,
    string Sha256,
    bool Required,
    string? ContentKey = null,
    string? Version = null,
    string? Kind = null)
{
    /// <summary>
    /// A URL that is only whitespace also counts as blank, so it needs a ticket too.
    /// </summary>
    public bool RequiresDownloadTicket => string.IsNullOrWhiteSpace(DownloadUrl);
}
