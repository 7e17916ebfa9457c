/*
 * States of a download item; an unset value reads as Queued, the zero member.
 */
namespace SyneNix.Core.Models.Downloads;

public enum DownloadState
{
    Queued,
    Running,
    Verifying,
    Completed,
    Failed,
    Paused,
}
