using SyneNix.Core.Models.Updates;

namespace SyneNix.Core.Services.Updates;

/// <summary>
/// Members with default bodies are optional. An implementation that omits them reports no startup
/// state and no previous version, and never rolls back.
/// </summary>
public interface ILauncherSelfUpdate
{
    string CurrentVersion { get; }

    bool CanUpdate { get; }

    bool TryStartInterruptedUpdateRecovery();

    /// <summary>
    /// Classify the startup that's beginning (see
    /// <see cref="UpdateStartupState"/>). <c>None</c> for mock impls: a
    /// failed launch there should be shown, not rolled back.
    /// </summary>
    UpdateStartupState RecordStartup() => UpdateStartupState.None;

    /// <summary>The version this build was rolled back from, for the window
    /// that explains the downgrade. Null in builds without it.</summary>
    string? PreviousVersion => null;

    /// <summary>
    /// Confirm the running version works: stops the startup counting and
    /// clears the rollback anchor. The natural moment is a successful
    /// launch — proof that the gate, catalog, auth and UI all came up.
    /// Idempotent and harmless when there's nothing to confirm.
    /// </summary>
    Task MarkHealthyAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Put the previous release back — for a build that never got past its
    /// startups, but also when one that did starts only to crash in use (the
    /// UI asks). Restores the snapshot either way; optionally relaunches the
    /// old executable. True when the game gates come down before the
    /// snapshot is taken, since regions may be locked at that point.
    /// </summary>
    Task<bool> TryStartRollbackAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// This build is healthy after all: resume counting toward another
    /// chance, so a fluke doesn't cost repeated rollbacks. Safe no-op when
    /// the startup was never counted.
    /// </summary>
    void ResetStartAttempts()
    {
    }

    /// <summary>
    /// The result is nullable, so callers must handle a check that returns no update information.
    /// </summary>
    Task<LauncherUpdateInfo?> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The progress argument may be null, so progress reporting is optional for the caller.
    /// </summary>
    Task<LauncherUpdateApplyResult> DownloadAndStartApplyAsync(
        LauncherUpdateInfo update,
        IProgress<double>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Record that the user declined this version, so later checks stop
    /// offering it. The next release supersedes the version and is offered
    /// again.
    /// </summary>
    Task SkipVersionAsync(string version, CancellationToken cancellationToken) => Task.CompletedTask;
}
