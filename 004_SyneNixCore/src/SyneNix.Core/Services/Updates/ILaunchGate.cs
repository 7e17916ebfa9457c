namespace SyneNix.Core.Services.Updates;

/// <summary>
/// The barrier between launching the game and applying a staged update.
/// <c>LaunchService.LaunchAsync</c> checks it once before doing anything and
/// the apply step closes it before swapping, so no launcher version can mutate
/// <c>~/.synenix</c> (a setup snapshot, a half-extracted download) into a
/// loser's running game. First close wins: the process that holds the gate is
/// the one about to restart or has already handed the game over, and a launch
/// that slipped past that no longer belongs anywhere.
/// </summary>
public interface ILaunchGate
{
    /// <summary>
    /// A human-readable reason when launching is refused, null when it isn't.
    /// Every refusal shows the same "waiting for the update" message, so no
    /// caller gets to interpret the reason, it's for diagnostics.
    /// </summary>
    string? LaunchRefusal { get; }
    /// <summary>
    /// Refuses every later launch until Open is called; the reason becomes LaunchRefusal.
    /// </summary>
    void Close(string reason);
    /// <summary>
    /// Clears the refusal, so the apply step has to close the gate again before committing.
    /// </summary>
    void Open();
}
