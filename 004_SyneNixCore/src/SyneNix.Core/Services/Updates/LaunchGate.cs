namespace SyneNix.Core.Services.Updates;

/// <summary>
/// A closed gate is just a non-null reason. A second Close overwrites the reason instead of
/// stacking it.
/// </summary>
public sealed class LaunchGate : ILaunchGate
{
    // Written by the single-threaded updater (top-bar task), read by the UI
    // thread: no locking needed, a reference write is atomic on both targets.
    private volatile string? _reason;

    public string? LaunchRefusal => _reason;

    /// <summary>Refuse launching from here on, for the given reason.</summary>
    public void Close(string reason) => _reason = reason;

    /// <summary>No apply is pending or running: this hands out nothing, the
    /// caller closes the gate again before committing to the apply.</summary>
    public void Open() => _reason = null;
}
