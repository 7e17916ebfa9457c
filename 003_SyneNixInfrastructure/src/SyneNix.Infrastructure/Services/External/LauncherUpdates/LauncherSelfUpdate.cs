/*
 * Runs the launcher's self-update cycle around a journal file in the install folder, which this
 * class reads and rewrites but never creates. CheckAsync asks the update service using the channel
 * from settings. DownloadAndStartApplyAsync stages the package under updates/staging, copies the
 * updater into a fresh runner folder and hands both to the applier. After a restart, RecordStartup
 * counts starts while the journal has AppliedUtc. MarkHealthyAsync then confirms the version,
 * records it in the optional state store and clears the journal and leftovers. Rollbacks launch a
 * copied updater that waits for this process to exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyneNix.Core;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using SyneNix.Core.Updates;
using Microsoft.Extensions.Logging;

namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

public sealed class LauncherSelfUpdate : ILauncherSelfUpdate
{
    private const string UpdaterFileName = "SyneNix.Updater.exe";
    private const string JournalFileName = "update.pending.json";

    private readonly ILauncherUpdateService _updates;
    private readonly ISettingsService _settings;
    private readonly ILauncherUpdateApplier _applier;
    private readonly ILogger<LauncherSelfUpdate> _log;
    /// <summary>
    /// Optional; when null, neither the highest installed version nor a skipped version is
    /// remembered.
    /// </summary>
    private readonly LauncherUpdateStateStore? _state;
    private readonly string _installDir;
    private readonly string? _currentExe;

    public LauncherSelfUpdate(
        ILauncherUpdateService updates,
        ISettingsService settings,
        ILauncherUpdateApplier applier,
        ILogger<LauncherSelfUpdate> logger,
        string? installDirectory = null,
        string? currentExecutablePath = null,
        string? currentVersion = null,
        LauncherUpdateStateStore? state = null)
    {
        _updates = updates;
        _settings = settings;
        _applier = applier;
        _log = logger;
        _state = state;
        // Stored as an absolute path without a trailing separator; a relative argument is resolved
        // against the current directory.
        _installDir = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(installDirectory ?? AppContext.BaseDirectory));
        // Environment.ProcessPath can be null. Then rollbacks get no --restart argument and the
        // apply request gets an empty executable path.
        _currentExe = currentExecutablePath ?? Environment.ProcessPath;
        CurrentVersion = currentVersion ?? LauncherVersion.Current;
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// Both the release manifest and the updater must be present in the install folder, otherwise
    /// DownloadAndStartApplyAsync refuses to run.
    /// </summary>
    public bool CanUpdate =>
        File.Exists(Path.Combine(_installDir, "release-manifest.json")) &&
        File.Exists(Path.Combine(_installDir, UpdaterFileName));

    private string UpdatesDir => Path.Combine(_installDir, "updates");

    /// <summary>
    /// Returns true only when a rollback updater process was actually started.
    /// </summary>
    public bool TryStartInterruptedUpdateRecovery()
    {
        // A journal without AppliedUtc means the updater stopped before it finished. The previous
        // version is restored, preferably by the old updater kept in the backup.
        if (!File.Exists(Path.Combine(_installDir, JournalFileName)))
        {
            return false;
        }

        var journal = ReadJournal();
        // An unreadable journal also yields null here, so recovery still proceeds; StartRollback
        // then gets no backup path and falls back to the updater in the install folder.
        if (journal?["AppliedUtc"] != null)
        {
            return false;
        }

        if (!StartRollback(journal?["BackupDirectory"]?.GetValue<string>()))
        {
            return false;
        }

        _log.LogWarning("An interrupted update was found; restoring the previous version.");
        return true;
    }

    /// <summary>
    /// With FailedStartsBeforeRollback at 2, the first start after an update writes 1 and the
    /// second writes 2, both reporting PendingHealthCheck. The third start sees 2 and reports
    /// RollbackOffered without writing.
    /// </summary>
    public UpdateStartupState RecordStartup()
    {
        var journal = ReadJournal();
        if (journal?["AppliedUtc"] == null)
        {
            return UpdateStartupState.None;
        }

        var attempts = journal["StartAttempts"]?.GetValue<int>() ?? 0;
        if (attempts >= FailedStartsBeforeRollback)
        {
            return UpdateStartupState.RollbackOffered;
        }

        journal["StartAttempts"] = attempts + 1;
        WriteJournal(journal);
        return UpdateStartupState.PendingHealthCheck;
    }

    /// <summary>
    /// Reads the version from the release manifest inside the backup folder named by the journal;
    /// returns null when there is no journal, no manifest or no readable version.
    /// </summary>
    public string? PreviousVersion
    {
        get
        {
            var backup = ReadJournal()?["BackupDirectory"]?.GetValue<string>();
            var path = backup == null ? null : Path.Combine(backup, "release-manifest.json");
            if (path is null || !File.Exists(path))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                return document.RootElement.TryGetProperty("version", out var version)
                    ? version.GetString()
                    : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
            {
                // The manifest describes the restore point; a missing or unreadable version must not
                // stop the player from choosing the rollback that repairs the launcher.
                return null;
            }
        }
    }

    public async Task MarkHealthyAsync(CancellationToken cancellationToken)
    {
        // Without an applied journal there is nothing to confirm, so state and files are left
        // untouched.
        if (ReadJournal()?["AppliedUtc"] == null)
        {
            return;
        }

        if (_state is not null)
        {
            var channel = HttpLauncherUpdateService.NormalizeChannel(
                (await _settings.LoadAsync(cancellationToken)).UpdateChannel);
            await _state.UpdateAsync(value =>
            {
                // CurrentVersion is recorded when it cannot be parsed, when the channel has no
                // parseable entry, or when it is higher. For example, a stored 1.4.0 with current
                // 1.5.0 becomes 1.5.0, but a current 1.3.0 leaves 1.4.0.
                var current = LauncherSemVer.TryParse(value.HighestInstalled.GetValueOrDefault(channel), out var installed)
                    ? installed
                    : default(LauncherSemVer?);
                if (!LauncherSemVer.TryParse(CurrentVersion, out var applied) || current is not { } seen || applied > seen)
                {
                    // Only a version that started successfully is recorded as installed.
                    value.HighestInstalled[channel] = CurrentVersion;
                }
            }, cancellationToken);
        }

        // File.Delete does not throw for a file that is already gone, so these steps also succeed
        // after a partial clean-up.
        File.Delete(Path.Combine(_installDir, JournalFileName));
        File.Delete(Path.Combine(_installDir, "update.applied"));
        File.Delete(Path.Combine(_installDir, "update.locked"));
        // Only the runner and staging folders are emptied; updates/backup is kept.
        foreach (var folder in new[] { Path.Combine(UpdatesDir, "runner"), Path.Combine(UpdatesDir, "staging") })
        {
            TryDeleteContents(folder);
        }

        _log.LogInformation("Update to {Version} confirmed after a good start.", CurrentVersion);
    }

    public async Task<bool> TryStartRollbackAsync(CancellationToken cancellationToken)
    {
        // Unlike TryStartInterruptedUpdateRecovery, this path needs a readable journal.
        var journal = ReadJournal();
        if (journal == null)
        {
            return false;
        }

        if (_state is not null)
        {
            // Offering this build again would immediately recreate the rejected situation.
            await _state.UpdateAsync(value => value.SkippedVersion = CurrentVersion, cancellationToken);
        }

        if (!StartRollback(journal["BackupDirectory"]?.GetValue<string>()))
        {
            return false;
        }

        _log.LogWarning("The player asked to restore the version before {Version}.", CurrentVersion);
        return true;
    }

    /// <summary>
    /// Only an applied journal is reset, which gives RecordStartup another
    /// FailedStartsBeforeRollback starts before it offers a rollback.
    /// </summary>
    public void ResetStartAttempts()
    {
        var journal = ReadJournal();
        if (journal != null && journal["AppliedUtc"] != null)
        {
            journal["StartAttempts"] = 0;
            WriteJournal(journal);
        }
    }

    /// <summary>
    /// Without a state store, nothing is recorded and a completed task is returned.
    /// </summary>
    public Task SkipVersionAsync(string version, CancellationToken cancellationToken)
        => _state?.UpdateAsync(value => value.SkippedVersion = version, cancellationToken) ?? Task.CompletedTask;

    public const int FailedStartsBeforeRollback = 2;

    /// <summary>
    /// Returns null for a missing file, unreadable JSON or a JSON value that is not an object; read
    /// errors are logged, not thrown.
    /// </summary>
    private JsonObject? ReadJournal()
    {
        var path = Path.Combine(_installDir, JournalFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogError(ex, "The journal of an update cannot be read.");
            return null;
        }
    }

    private void WriteJournal(JsonObject journal)
    {
        var path = Path.Combine(_installDir, JournalFileName);
        // The journal is written to a .tmp file and then moved over the real one, so it is
        // replaced by a complete file rather than rewritten in place.
        File.WriteAllText(path + ".tmp", journal.ToJsonString());
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Best effort: entries that cannot be deleted are skipped without a log, and the folder itself
    /// stays.
    /// </summary>
    private static void TryDeleteContents(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var path in Directory.EnumerateFileSystemEntries(folder))
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private bool StartRollback(string? backup)
    {
        // The updater from the backup, the version being restored, is preferred; the one in the
        // install folder is used only when the backup has none.
        var updaterSource = backup != null && File.Exists(Path.Combine(backup, UpdaterFileName))
            ? Path.Combine(backup, UpdaterFileName)
            : Path.Combine(_installDir, UpdaterFileName);
        if (!File.Exists(updaterSource))
        {
            _log.LogError("No updater is available to restore the previous version.");
            return false;
        }

        // Running a copy keeps the updater file in the install folder free to be replaced while
        // the rollback runs.
        var updater = CopyToRunner(updaterSource);
        var startInfo = new ProcessStartInfo(updater)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(updater)
        };
        // ArgumentList passes each value as its own argument, so install paths with spaces arrive
        // intact. --wait-for carries this process id.
        foreach (var argument in new[] { "rollback", "--install-dir", _installDir, "--wait-for",
                     Environment.ProcessId.ToString(CultureInfo.InvariantCulture) })
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (_currentExe != null)
        {
            startInfo.ArgumentList.Add("--restart");
            startInfo.ArgumentList.Add(_currentExe);
        }

        // The started process is not checked further; true means only that it was launched.
        Process.Start(startInfo);
        return true;
    }

    public async Task<LauncherUpdateInfo?> CheckAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.LoadAsync(cancellationToken);
        return await _updates.CheckAsync(CurrentVersion, settings.UpdateChannel, cancellationToken);
    }

    public async Task<LauncherUpdateApplyResult> DownloadAndStartApplyAsync(
        LauncherUpdateInfo update,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // A non-installed copy gets a failed result with a localized message instead of an
        // exception.
        if (!CanUpdate)
        {
            return new LauncherUpdateApplyResult(
                false,
                string.Empty,
                Loc.T("Обновление доступно только в установленной версии лаунчера."));
        }

        LauncherUpdatePackage package;
        try
        {
            // The package is staged inside the install folder because the updater reads it
            // after this process has exited.
            package = await _updates.DownloadAndStageAsync(update,
                Path.Combine(UpdatesDir, "staging"), progress, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "The update {Version} could not be downloaded or verified.", update.LatestVersion);
            throw;
        }

        // For a forward update, the updater is copied from the install folder, not from a backup.
        var updater = CopyToRunner(Path.Combine(_installDir, UpdaterFileName));
        return await _applier.StartApplyAsync(
            new LauncherUpdateApplyRequest(
                _currentExe ?? string.Empty,
                _installDir,
                package.PackagePath,
                Path.Combine(UpdatesDir, "backup"),
                updater,
                [],
                update.Sha256,
                update.LatestVersion),
            cancellationToken);
    }

    private string CopyToRunner(string updaterPath)
    {
        // The updater is replaced during the update, so it must never run from installDir.
        var runner = Path.Combine(UpdatesDir, "runner", Guid.NewGuid().ToString("N"));
        // Each call gets its own Guid-named folder, for example updates/runner/<32 hex
        // digits>/SyneNix.Updater.exe, so a new copy never collides with one that is still
        // running.
        Directory.CreateDirectory(runner);
        var copy = Path.Combine(runner, UpdaterFileName);
        File.Copy(updaterPath, copy, overwrite: true);
        return copy;
    }
}
