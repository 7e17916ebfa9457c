namespace SyneNix.Core.Models.Downloads;

public enum DownloadState
{
    Queued,
    Downloading,
    Verifying,
    Completed,
    Failed,
    Paused,
}
