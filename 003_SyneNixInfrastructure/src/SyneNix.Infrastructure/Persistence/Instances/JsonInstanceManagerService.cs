/*
 * Stores game instance profiles as JSON and keeps the profiles file and the older instances file
 * in step, checking folder ownership before any folder is written, copied or deleted. Public
 * operations take the JsonFileStore lock on the profiles file and then load through
 * GetProfilesUnderLockAsync. That load strips unused seeded demo instances or builds profiles from
 * the older instances list, and on its first non-empty result for this object it marks legacy
 * folders or quarantines unsafe ones. Creation reserves a fresh root, may copy a stored instance's
 * folder into it, and publishes through SaveAsync. Unsafe folders are recorded in a diagnostics
 * file rather than changed.
 */
using System.Text.Json;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SyneNix.Infrastructure.Persistence.Instances;

public sealed class JsonInstanceManagerService(AppPaths paths, ILogger<JsonInstanceManagerService>? logger = null) : IInstanceManagerService {
    private AppPaths paths = paths;
    /// <summary>
    /// Falling back to a null logger lets every warning below be written without null checks.
    /// </summary>
    private readonly ILogger logger = logger ?? NullLogger<JsonInstanceManagerService>.Instance;
    /// <summary>
    /// AppendDiagnosticAsync keeps only this many events: with 100 stored, appending one more drops
    /// the oldest.
    /// </summary>
    private const int MaxDiagnosticEvents = 100;

    /// <summary>
    /// Interlocked.Exchange flips this from 0 to 1, so only the first caller runs the legacy check.
    /// It stays 0 while the store is empty, so the check waits for the first non-empty load.
    /// </summary>
    private int _legacyRootsChecked;
    private string ProfilesFile => Path.Combine(paths.Root, "instance-profiles.json");
    private string DiagnosticsFile => Path.Combine(paths.Root, "instance-root-diagnostics.json");

    /// <summary>
    /// Methods that already hold this lock call GetProfilesUnderLockAsync directly instead of going
    /// through here.
    /// </summary>
    public Task<IReadOnlyList<GameInstanceProfile>> GetProfilesAsync(CancellationToken cancellationToken) =>
        JsonFileStore.LockedAsync(ProfilesFile, () => GetProfilesUnderLockAsync(cancellationToken), cancellationToken);

    private async Task<IReadOnlyList<GameInstanceProfile>> GetProfilesUnderLockAsync(CancellationToken cancellationToken) {
        var profiles = await LoadProfilesAsync(cancellationToken);

        // Marking or quarantining adopted folders happens once per application
        // session, under the same lock, and ends as log and diagnostic entries.
        if (profiles.Count > 0 && Interlocked.Exchange(ref _legacyRootsChecked, 1) == 0)
            await CheckLegacyRootsAsync(profiles, cancellationToken);

        return profiles;
    }

    /// <summary>
    /// A profiles file that reads back as a list is used as is; only a null result falls through to
    /// building profiles from the older instances file.
    /// </summary>
    private async Task<IReadOnlyList<GameInstanceProfile>> LoadProfilesAsync(CancellationToken cancellationToken) {
        if (await JsonFileStore.ReadAsync<List<GameInstanceProfile>>(ProfilesFile, cancellationToken) is { } profiles) {
            // Data migration under the same lock: instances from the obsolete
            // demo seed are removed.
            if (profiles.RemoveAll(profile => SeededDemoInstances.IsUnusedSeed(profile.Instance)) > 0) {
                // After seeds are removed, both files are rewritten so the instances file lists
                // the same instances as the profiles.
                await JsonFileStore.WriteAsync(ProfilesFile, profiles, cancellationToken);
                await JsonFileStore.WriteAsync(paths.InstancesFile,
                    profiles.Select(x => x.Instance).ToList(), cancellationToken);
            }

            return profiles;
        }

        // A missing older file counts as an empty list. Each surviving instance gets all-null
        // runtime settings, no mod groups and an empty dictionary.
        var legacyInstances = await JsonFileStore.ReadAsync<List<GameInstance>>(paths.InstancesFile, cancellationToken)
            ?? [];
        var migrated = legacyInstances
            .Where(instance => !SeededDemoInstances.IsUnusedSeed(instance))
            .Select(x => new GameInstanceProfile(x, DefaultRuntime(), [], new Dictionary<string, string>()))
            .ToList();

        // Nothing is written when the result is empty, so an empty store keeps no profiles file
        // and takes this path again on the next load.
        if (migrated.Count > 0)
            await JsonFileStore.WriteAsync(ProfilesFile, migrated, cancellationToken);

        return migrated;
    }

    /// <summary>
    /// An unknown id yields Missing without asking the guard; otherwise the guard judges the folder
    /// against every stored instance.
    /// </summary>
    public async Task<InstanceRootStatus> GetRootStatusAsync(Guid instanceId, CancellationToken cancellationToken) {
        var profiles = await GetProfilesAsync(cancellationToken);
        var profile = profiles.FirstOrDefault(x => x.Instance.Id == instanceId);
        return profile is null
            ? InstanceRootStatus.Missing
            : InstanceRootGuard.Evaluate(paths.InstancesDirectory, profile.Instance,
                profiles.Select(x => x.Instance));
    }

    public async Task<GameInstanceProfile> CreateAsync(
        CreateInstanceRequest request,
        CancellationToken cancellationToken) {
        string? sourceRoot = null;
        // A source path that is blank or does not exist is ignored, and the new instance starts
        // with an empty folder.
        if (!string.IsNullOrWhiteSpace(request.SourceInstanceDirectory)
            && Directory.Exists(request.SourceInstanceDirectory))
            sourceRoot = await RequireCopyableSourceAsync(request.SourceInstanceDirectory, cancellationToken);

        var instanceId = Guid.NewGuid();
        // The new root is reserved under the fresh id before any record exists, which is why the
        // catch below may need to remove it.
        var directory = InstanceRootGuard.ReserveNewRoot(paths.InstancesDirectory, instanceId);
        // A new instance starts with zero play minutes and null optional fields.
        var instance = new GameInstance(
            instanceId,
            request.Name,
            request.MinecraftVersion,
            request.Loader,
            directory,
            0,
            null,
            null,
            null);
        var profile = new GameInstanceProfile(
            instance,
            request.Runtime,
            request.ModGroupIds,
            new Dictionary<string, string>());

        // The copy runs before publication; if the copy or the save throws, the catch decides
        // whether the reserved folder may go.
        try {
            if (sourceRoot is not null)
                CopyDirectory(sourceRoot, directory);
            await SaveAsync(profile, cancellationToken);
            return profile;
        }
        catch {
            // Only a failed publication removes the guarded folder. If the
            // publication could not even be verified, the record may already be
            // on disk and its folder cannot be touched.
            try {
                // The check uses CancellationToken.None, so a cancellation that caused the failure
                // cannot also stop the check.
                var published = await JsonFileStore.ReadAsync<List<GameInstanceProfile>>(ProfilesFile,
                    CancellationToken.None);
                // The folder is removed only when there is no profiles file, or the file holds no
                // record with this id.
                if (published is null || published.All(item => item.Instance.Id != instance.Id))
                    TryDeleteOwnedRoot(instance);
            }
            catch (Exception exception) when (exception is
                IOException or UnauthorizedAccessException or JsonException) {
                logger.LogWarning(exception,
                    "Publication of instance {InstanceId} could not be checked; its files were kept.",
                    instance.Id);
            }
            // The original exception reaches the caller whether or not cleanup ran.
            throw;
        }
    }

    public async Task<GameInstanceProfile> CloneAsync(
        Guid sourceInstanceId,
        string newName,
        CancellationToken cancellationToken) {
        var profiles = await GetProfilesAsync(cancellationToken);
        // Cloning needs the source's stored record, and the clone gets a new id and folder through
        // CreateAsync.
        var source = profiles.FirstOrDefault(x => x.Instance.Id == sourceInstanceId)
                     ?? throw new InvalidOperationException("Source instance not found.");

        // The source's folder goes into the request, so CreateAsync resolves it back to the stored
        // instance and checks it before copying. The clone starts at zero play minutes.
        return await CreateAsync(new CreateInstanceRequest(
            newName,
            source.Instance.MinecraftVersion,
            source.Instance.Loader,
            source.Instance.Directory,
            source.Runtime,
            source.ModGroupIds), cancellationToken);
    }

    public async Task SaveAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
        => await JsonFileStore.LockedAsync(ProfilesFile, async () => {
            // The lambda already holds the lock, so it calls the UnderLock loader directly.
            var profiles = (await GetProfilesUnderLockAsync(cancellationToken)).ToList();
            var existing = profiles.FirstOrDefault(x => x.Instance.Id == profile.Instance.Id);
            GameInstanceProfile published;
            if (existing is null) {
                // A new record is accepted only when the guard reports Owned or LegacyUnmarked.
                // The folder is then created if needed and given a marker if it lacks one.
                var status = InstanceRootGuard.Evaluate(paths.InstancesDirectory, profile.Instance,
                    profiles.Select(x => x.Instance));
                if (status is not (InstanceRootStatus.Owned or InstanceRootStatus.LegacyUnmarked))
                    throw new InvalidOperationException($"The instance folder cannot be used: {status}.");

                if (!Directory.Exists(profile.Instance.Directory))
                    Directory.CreateDirectory(profile.Instance.Directory);
                if (!InstanceRootGuard.HasOwnerMarker(profile.Instance.Directory, profile.Instance.Id))
                    InstanceRootGuard.WriteMarker(profile.Instance.Directory, profile.Instance.Id);
                published = profile;
            }
            else {
                // The stored record is authoritative: only details may change, while
                // playtime changes exclusively through the dedicated method.
                if (!SameDirectory(existing.Instance.Directory, profile.Instance.Directory))
                    throw new InvalidOperationException(
                        "The folder of an existing instance cannot be changed.");

                // The status comes from the stored record. Any other status still lets the details
                // be saved, but the folder is neither created nor marked.
                var status = InstanceRootGuard.Evaluate(paths.InstancesDirectory, existing.Instance,
                    profiles.Select(x => x.Instance));
                if (status is InstanceRootStatus.Owned or InstanceRootStatus.LegacyUnmarked) {
                    Directory.CreateDirectory(existing.Instance.Directory);
                    if (status is InstanceRootStatus.LegacyUnmarked)
                        InstanceRootGuard.WriteMarker(existing.Instance.Directory, existing.Instance.Id);
                }
                // The folder, play minutes and last-played time come from the stored record, so a
                // stale caller snapshot cannot roll back play time.
                published = profile with {
                    Instance = profile.Instance with {
                        Directory = existing.Instance.Directory,
                        TotalPlayMinutes = existing.Instance.TotalPlayMinutes,
                        LastPlayedAtUtc = existing.Instance.LastPlayedAtUtc
                    }
                };
            }

            // Removing by id and then adding replaces the record. The list is sorted by name
            // before it is written.
            profiles.RemoveAll(x => x.Instance.Id == profile.Instance.Id);
            profiles.Add(published);
            await WriteProfilesAsync(
                profiles.OrderBy(x => x.Instance.Name).ToList(), cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Writes the profiles file first, then the instances file. If the second write fails, the
    /// profiles file is restored to what was read before, or to an empty list if there was no file.
    /// </summary>
    private async Task WriteProfilesAsync(List<GameInstanceProfile> profiles,
        CancellationToken cancellationToken) {
        var previous = await JsonFileStore.ReadAsync<List<GameInstanceProfile>>(ProfilesFile, cancellationToken);
        await JsonFileStore.WriteAsync(ProfilesFile, profiles, cancellationToken);
        try {
            await JsonFileStore.WriteAsync(paths.InstancesFile, profiles.Select(x => x.Instance).ToList(),
                cancellationToken);
        }
        catch {
            // The rollback ignores the caller's token so a cancellation cannot leave the two files
            // out of step.
            await JsonFileStore.WriteAsync(ProfilesFile, previous ?? [], CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// The record is removed under the lock. Its files are deleted there only when the guard
    /// reports Owned and the folder exists, and profile and status are captured for the follow-up
    /// outside the lock.
    /// </summary>
    public async Task DeleteAsync(Guid instanceId, bool deleteFiles, CancellationToken cancellationToken) {
        GameInstanceProfile? profile = null;
        var status = InstanceRootStatus.Missing;
        await JsonFileStore.LockedAsync(ProfilesFile, async () => {
            var profiles = (await GetProfilesUnderLockAsync(cancellationToken)).ToList();
            profile = profiles.FirstOrDefault(x => x.Instance.Id == instanceId);
            if (profile is not null)
                status = InstanceRootGuard.Evaluate(paths.InstancesDirectory, profile.Instance,
                    profiles.Select(x => x.Instance));
            profiles.RemoveAll(x => x.Instance.Id == instanceId);
            // The record is removed and written even when the id was unknown.
            await WriteProfilesAsync(profiles, cancellationToken);

            if (deleteFiles && profile is not null && status is InstanceRootStatus.Owned
                && Directory.Exists(profile.Instance.Directory))
                InstanceRootGuard.DeleteOwnedRoot(paths.InstancesDirectory, profile.Instance);
        }, cancellationToken);

        // Nothing more happens when no file deletion was asked for, the id was unknown, an Owned
        // folder was handled, or the folder is gone.
        if (!deleteFiles || profile is null || status is InstanceRootStatus.Owned
            || !Directory.Exists(profile.Instance.Directory))
            return;

        if (status is not InstanceRootStatus.Owned) {
            // What remains is a requested file deletion for a folder that is not owned: the record
            // is gone but the files stay, and a warning and a diagnostic event note this.
            logger.LogWarning(
                "Instance {InstanceId} was removed, its files were kept: folder status {Status}.",
                instanceId, status);
            await AppendDiagnosticAsync(new(instanceId, profile.Instance.Name,
                profile.Instance.Directory, status.ToString(), "files kept on delete"), cancellationToken);
        }
    }

    public async Task AddPlayTimeAsync(Guid instanceId, TimeSpan elapsed, DateTimeOffset finishedAtUtc,
        CancellationToken cancellationToken) {
        await JsonFileStore.LockedAsync(ProfilesFile, async () => {
            var profiles = (await GetProfilesUnderLockAsync(cancellationToken)).ToList();
            var index = profiles.FindIndex(x => x.Instance.Id == instanceId);
            // An unknown id is ignored and nothing is written.
            if (index < 0) return;

            var profile = profiles[index];
            // Minutes are rounded and never less than 1. Twenty seconds gives 0.33, which rounds
            // to 0 and becomes 1. Math.Round rounds halves to even, so 150 seconds (2.5 minutes)
            // adds 2.
            var minutes = Math.Max(1, (int)Math.Round(elapsed.TotalMinutes));
            // The update adds time to the stored record instead of overwriting
            // it from a snapshot.
            var instance = profile.Instance with {
                TotalPlayMinutes = profile.Instance.TotalPlayMinutes + minutes,
                LastPlayedAtUtc = finishedAtUtc
            };
            // The list order is kept because no re-sort happens here.
            profiles[index] = profile with { Instance = instance };
            await WriteProfilesAsync(profiles, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Checks every loaded profile once: legacy folders that exist get a marker, and folders in any
    /// other unsafe status are logged and listed as quarantined.
    /// </summary>
    private async Task CheckLegacyRootsAsync(IReadOnlyList<GameInstanceProfile> profiles,
        CancellationToken cancellationToken) {
        var diagnostics = new List<InstanceRootDiagnostic>();
        foreach (var profile in profiles) {
            var status = InstanceRootGuard.Evaluate(paths.InstancesDirectory, profile.Instance,
                profiles.Select(x => x.Instance));
            // Proven profiles of legacy instances gain a marker; after that they
            // behave like newly created ones.
            if (status is InstanceRootStatus.LegacyUnmarked && Directory.Exists(profile.Instance.Directory)) {
                try {
                    InstanceRootGuard.WriteMarker(profile.Instance.Directory, profile.Instance.Id);
                    continue;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    logger.LogWarning(exception,
                        "Owner marker for legacy instance {InstanceId} could not be written.",
                        profile.Instance.Id);
                    continue;
                }
            }

            // Folders in an unsafe state are not modified; only a diagnostic
            // entry remains for cleanup after a manual audit.
            if (status is not (InstanceRootStatus.Owned or InstanceRootStatus.LegacyUnmarked)) {
                logger.LogWarning(
                    "Instance {InstanceId} has an unsafe folder ({Status}); it is kept as is and not changed.",
                    profile.Instance.Id, status);
                diagnostics.Add(new(profile.Instance.Id, profile.Instance.Name, profile.Instance.Directory,
                    status.ToString(), "quarantined: not written, launched or deleted"));
            }
        }

        // An existing diagnostics file is always rewritten, so its quarantine list is replaced by
        // the current, possibly empty, one while past events are kept. With no entries and no
        // file, nothing is created.
        if (diagnostics.Count > 0 || File.Exists(DiagnosticsFile))
            await JsonFileStore.UpdateAsync<InstanceRootDiagnostics?>(DiagnosticsFile, current => new(
                DateTimeOffset.UtcNow,
                diagnostics,
                current?.Events ?? []), cancellationToken);
    }

    private async Task AppendDiagnosticAsync(InstanceRootDiagnostic entry,
        CancellationToken cancellationToken) {
        // Keeps the last check time and quarantine list, appends the event, and trims to the
        // newest MaxDiagnosticEvents.
        await JsonFileStore.UpdateAsync<InstanceRootDiagnostics?>(DiagnosticsFile, current => new(
            current?.CheckedAtUtc ?? DateTimeOffset.UtcNow,
            current?.Quarantined ?? [],
            (current?.Events ?? []).Append(entry).TakeLast(MaxDiagnosticEvents).ToList()), cancellationToken);
    }

    private async Task<string> RequireCopyableSourceAsync(string sourceDirectory,
        CancellationToken cancellationToken) {
        var profiles = await GetProfilesAsync(cancellationToken);
        // Only a path matching a stored instance's folder, as SameDirectory compares them, can be
        // copied; any other path is rejected.
        var source = profiles.FirstOrDefault(x => SameDirectory(x.Instance.Directory, sourceDirectory))
                     ?? throw new InvalidOperationException(
                         "Only the folder of an existing instance can be copied.");
        var status = InstanceRootGuard.Evaluate(paths.InstancesDirectory, source.Instance,
            profiles.Select(x => x.Instance));
        // Only Owned or LegacyUnmarked sources are copied.
        if (status is not (InstanceRootStatus.Owned or InstanceRootStatus.LegacyUnmarked))
            throw new InvalidOperationException($"The source instance folder cannot be copied: {status}.");

        // The copy uses the stored folder in its canonical form rather than
        // the raw input.
        return Path.GetFullPath(source.Instance.Directory);
    }

    private void TryDeleteOwnedRoot(GameInstance instance) {
        try {
            // Failures are logged and swallowed so the exception from CreateAsync is the one that
            // reaches the caller.
            InstanceRootGuard.DeleteOwnedRoot(paths.InstancesDirectory, instance);
        }
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or InvalidOperationException) {
            logger.LogWarning(exception,
                "The folder reserved for instance {InstanceId} could not be removed.", instance.Id);
        }
    }

    /// <summary>
    /// Compares full paths with any trailing separator trimmed, ignoring case only on Windows.
    /// There, C:\Games\A\ and c:\games\a are equal.
    /// </summary>
    private static bool SameDirectory(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Quarantined is replaced on each legacy check, while Events is a rolling log capped at
    /// MaxDiagnosticEvents.
    /// </summary>
    private sealed record InstanceRootDiagnostics(
        DateTimeOffset CheckedAtUtc,
        IReadOnlyList<InstanceRootDiagnostic> Quarantined,
        IReadOnlyList<InstanceRootDiagnostic> Events);

    private sealed record InstanceRootDiagnostic(
        Guid InstanceId,
        string Name,
        string Directory,
        string Status,
        string Action);

    private static InstanceRuntimeSettings DefaultRuntime() =>
        new(null, null, null, null, null, null, null, null, null, null, null);

    private static void CopyDirectory(string source, string target) {
        // AttributesToSkip None includes hidden and system entries, which the default options
        // would skip.
        foreach (var source_entry in new DirectoryInfo(source).EnumerateFileSystemInfos(
                     "*", new EnumerationOptions { AttributesToSkip = FileAttributes.None })) {
            // Reparse points are skipped, so links are neither copied nor followed.
            if (source_entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;
            // The identity marker belongs to this publication and is never
            // carried over from the source folder.
            if (string.Equals(source_entry.Name, ".ft-instance.json", StringComparison.OrdinalIgnoreCase))
                continue;

            var destination = Path.Combine(target, source_entry.Name);
            if (source_entry is DirectoryInfo directory) {
                Directory.CreateDirectory(destination);
                CopyDirectory(directory.FullName, destination);
            } else {
                // Overwrite is false, so a name that already exists in the target makes the copy
                // throw instead of replacing a file.
                File.Copy(source_entry.FullName, destination, false);
            }
        }
    }
}
