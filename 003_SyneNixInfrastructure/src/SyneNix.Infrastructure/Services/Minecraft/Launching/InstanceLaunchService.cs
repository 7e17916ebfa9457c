using System.Net.Http;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Java;
using SyneNix.Core.Services.Minecraft;
using Microsoft.Extensions.Logging;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// Starts an existing game instance as an ordinary vanilla launcher does: the instance
/// starts with its own loader and files, with whatever mods the player has added, and with the one account
/// the player chose.
/// </summary>
public sealed class InstanceLaunchService : IInstanceLaunchService
{
    private readonly IInstanceManagerService _instances;
    private readonly GameLaunchPipeline _pipeline;
    private readonly ILogger<InstanceLaunchService> _logger;
    private readonly IModGroupStore? _modGroups;

    public InstanceLaunchService(
        IInstanceManagerService instances,
        GameLaunchPipeline pipeline,
        ILogger<InstanceLaunchService> logger,
        IModGroupStore? modGroups = null)
    {
        _instances = instances;
        _pipeline = pipeline;
        _logger = logger;
        _modGroups = modGroups;
    }

    /// <summary>Starts an instance: its own loader, files and mods, with the selected account and no Yggdrasil gateway.</summary>
    public Task<ServerConnectResult> LaunchAsync(
        Guid instanceId,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
        => LaunchCoreAsync(instanceId, serverAddress: null, progress, cancellationToken);

    /// <summary>
    /// A null serverAddress makes this behave exactly like LaunchAsync.
    /// </summary>
    public Task<ServerConnectResult> LaunchToServerAsync(
        Guid instanceId,
        string? serverAddress,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
        => LaunchCoreAsync(instanceId, serverAddress, progress, cancellationToken);

    /// <inheritdoc />
    public Task<ServerConnectResult> LaunchSafeAsync(
        Guid instanceId,
        SafeLaunchOptions safe,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
        => LaunchCoreAsync(instanceId, serverAddress: null, progress, cancellationToken, safe);

    /// <summary>
    /// All three entry points end here. Only LaunchSafeAsync passes safe options. Every exception
    /// except cancellation is turned into a failed result.
    /// </summary>
    private async Task<ServerConnectResult> LaunchCoreAsync(
        Guid instanceId,
        string? serverAddress,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken,
        SafeLaunchOptions? safe = null)
    {
        var profiles = await _instances.GetProfilesAsync(cancellationToken);
        // A missing instance is returned as an INSTANCE_NOT_FOUND result, not thrown, and nothing
        // is prepared for it.
        if (profiles.FirstOrDefault(item => item.Instance.Id == instanceId) is not { } profile)
        {
            return ServerConnectResult.Fail("INSTANCE_NOT_FOUND", Loc.T("Экземпляр не найден."));
        }

        var instance = profile.Instance;
        // A missing or blank loaderVersion entry reaches the pipeline as null, never as an empty
        // string.
        profile.Metadata.TryGetValue("loaderVersion", out var loaderVersion);
        // An OperationCanceledException raised while this token is not cancelled matches no filter
        // below, so it propagates to the caller.
        try
        {
            var modEntries = await CollectModEntriesAsync(profile, cancellationToken);
            // The required-content list is always empty for an instance launch. The collected mod
            // entries travel in the target alongside it.
            return await _pipeline.PrepareAndStartAsync(
                new GameLaunchTarget(
                    instance.Id,
                    instance.Name,
                    instance.MinecraftVersion,
                    instance.Loader,
                    string.IsNullOrWhiteSpace(loaderVersion) ? null : loaderVersion,
                    instance.Directory,
                    [],
                    serverAddress,
                    ModEntries: modEntries,
                    SafeMode: safe),
                progress,
                cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is the player's; it is reported as-is, not as a failure.
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException
                                       or HttpRequestException or InvalidDataException or NotSupportedException
                                       or TimeoutException)
        {
            // Expected, player-recoverable preparation failures: the exception type is thrown by the
            // download/extraction/credential layers this pipeline drives, and the message is Russian
            // end-to-end, so the player gets something to act on rather than a fixed generic line. An
            // expected failure is a Warning, not an Error — it is recoverable and fully reported here.
            _logger.LogWarning(ex, "Launching instance {InstanceId} failed.", instanceId);
            // InvalidOperationException and NotSupportedException have no message of their own and
            // fall through to the generic preparation text.
            var message = ex is IOException or UnauthorizedAccessException
                ? StorageFailure.Describe(ex, Loc.T("файлы игры"))
                : ex is HttpRequestException
                    ? Loc.T("Не удалось скачать файлы игры: нет связи с сервером загрузки. Проверьте подключение к интернету и повторите.")
                    : ex is InvalidDataException
                        ? Loc.T("Скачанный файл игры повреждён. Повторите — файл будет загружен заново.")
                        : ex is TimeoutException
                            ? Loc.T("Загрузка файлов игры остановилась: сервер перестал отвечать. Проверьте подключение и повторите — скачанное заново проверяется по хешам.")
                        : Loc.T("Не удалось подготовить игру. Повторите; если ошибка повторится, отправьте журнал из консоли игры в поддержку.");
            return ServerConnectResult.Fail("INSTANCE_PREPARE_FAILED", message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A program defect with no expected cause (NRE, InvalidCastException, …): keep the generic,
            // actionable message (diagnostics are carried in the exception, never sent to the player) and
            // report it at Error.
            _logger.LogError(ex, "Launching instance {InstanceId} failed unexpectedly.", instanceId);
            // Both the expected and the unexpected failures use the same code,
            // INSTANCE_PREPARE_FAILED. Only the log level tells them apart.
            return ServerConnectResult.Fail(
                "INSTANCE_PREPARE_FAILED",
                Loc.T("Не удалось подготовить игру. Повторите; если ошибка повторится, отправьте журнал из консоли игры в поддержку."));
        }
    }

    /// <summary>
    /// The user-selected mods of an instance, as manifest-shaped entries for the launch journal.
    /// Only enabled or required entries are collected; a group id that resolves to no stored group is
    /// skipped with a warning rather than failing the launch.
    /// </summary>
    internal async Task<IReadOnlyList<ModGroupEntry>> CollectModEntriesAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
    {
        // With no store, or with no groups on the profile, the store is never queried.
        if (_modGroups is null || profile.ModGroupIds.Count == 0)
        {
            return [];
        }

        // Keys use the "D" form of the group id and compare case-insensitively, so a profile id
        // matches in either case.
        var groups = (await _modGroups.GetGroupsAsync(cancellationToken))
            .ToDictionary(group => group.Id.ToString("D"), StringComparer.OrdinalIgnoreCase);
        var collected = new List<ModGroupEntry>();
        // Entries are deduplicated by source plus lower-cased project id, and the first one wins.
        // A project present in two groups is kept from whichever group the profile lists first.
        var seen = new HashSet<(ModSourceKind Source, string ProjectId)>();

        foreach (var id in profile.ModGroupIds)
        {
            if (!groups.TryGetValue(id, out var group))
            {
                _logger.LogWarning("Mod group {GroupId} of instance {InstanceId} no longer exists; skipped.",
                    id, profile.Instance.Id);
                continue;
            }

            // A switched-off entry stays off — except a required one, whose whole reason to exist is
            // that the launcher refuses to start without it.
            foreach (var entry in group.Entries.Where(entry => entry.EnabledByDefault || entry.Required))
            {
                if (seen.Add((entry.Source, entry.ProjectId.ToLowerInvariant())))
                {
                    collected.Add(entry);
                }
            }
        }

        return collected;
    }
}
