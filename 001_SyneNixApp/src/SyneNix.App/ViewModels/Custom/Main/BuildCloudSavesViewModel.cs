/*
 * Lists the cloud-stored worlds of one build, downloads a world into the build's saves folder and
 * deletes worlds from the cloud. RefreshAsync fills Saves with items that carry DownloadAsync and
 * DeleteAsync as callbacks, so item commands route back here. IsBusy acts as a single gate: each
 * operation returns at once while another runs. Downloads need SetBuild first. Results go to
 * Status and failures to ErrorMessage, and only a successful download raises WorldsChanged.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.CloudSaves;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Миры в облаке на странице сборки: список, скачивание мира
/// в сборку и удаление из облака.</summary>
public partial class BuildCloudSavesViewModel : ViewModelBase
{
    /// <summary>
    /// While null, every operation returns early and IsAvailable is false.
    /// </summary>
    private readonly ICloudSavesClient? _client;
    /// <summary>
    /// Needed only to confirm deletions; without it DeleteAsync does nothing.
    /// </summary>
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Its name is copied into each item when the list is refreshed, so a later SetBuild reaches
    /// existing items only after the next refresh.
    /// </summary>
    private InstanceItemViewModel? _build;

    public BuildCloudSavesViewModel(ICloudSavesClient? client, IDialogService? dialogs)
    {
        _client = client;
        _dialogs = dialogs;
    }

    /// <summary>В папке saves сборки появился мир из облака — список миров надо перечитать.</summary>
    public event EventHandler? WorldsChanged;

    /// <summary>Облако есть, только когда подключён его клиент.</summary>
    public bool IsAvailable => _client != null;

    public ObservableCollection<CloudSaveItem> Saves { get; } = new();

    /// <summary>Итог последнего действия с облаком одной строкой.</summary>
    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>Сборка, в которую скачиваются миры; её миры отмечаются в списке.</summary>
    public void SetBuild(InstanceItemViewModel? build)
    {
        _build = build;
    }

    /// <summary>Перечитывает список миров в облаке.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Shared busy gate with download and delete, so overlapping calls are dropped, not queued.
        if (_client == null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var state = await _client.GetAsync(cancellationToken);
            // Cleared only after the fetch succeeds, so a failed refresh keeps the old list; a
            // disabled account ends with an empty list.
            Saves.Clear();
            if (!state.Enabled)
            {
                Status = Loc.T("Облачные миры для этого аккаунта выключены.");
                return;
            }

            foreach (var save in state.Saves)
            {
                // The build name is taken at this moment and passed to each item.
                Saves.Add(new CloudSaveItem(save, _build?.Name, DownloadAsync, DeleteAsync));
            }

            // Shows the quota, for example used 3 and max 10 as "3 из 10".
            Status = Loc.F("Миров в облаке: {0} из {1}.", state.Quota.UsedSaves, state.Quota.MaxSaves);
        }
        catch (Exception error) when (error is CloudSaveException or HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException)
        {
            // Only these exception types are caught; any other propagates, while finally still
            // resets IsBusy.
            ErrorMessage = Loc.T("Облако недоступно: ") + error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Скачивает мир в папку saves сборки. Мир с тем же названием не заменяется: новый ложится
    /// рядом под свободным именем.</summary>
    private async Task DownloadAsync(CloudSaveItem item)
    {
        // Needs a client and a target build, and no other operation in progress.
        if (_client == null || _build is not { } build || IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        Status = Loc.F("Скачиваем «{0}»…", item.Name);
        var saves = Path.Combine(build.Profile.Instance.Directory, "saves");
        // Архив распаковывается рядом с мирами, чтобы перенос в saves не шёл между дисками.
        var unpacked = Path.Combine(saves, ".ft-cloud-" + Guid.NewGuid().ToString("N"));
        // For example saves/.ft-cloud-<guid>.zip beside saves/.ft-cloud-<guid>; the fresh Guid
        // keeps names from clashing with worlds or leftovers.
        var zip = unpacked + ".zip";
        try
        {
            Directory.CreateDirectory(saves);
            // Uses no cancellation token, and the progress object is discarded unread.
            await _client.DownloadAsync(item.Save, zip, new Progress<double>(), CancellationToken.None);
            // Extraction and moving run on the thread pool; only the final folder name comes back.
            var folder = await Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(zip, unpacked);
                // A missing level.dat becomes InvalidDataException, which the catch below reports.
                var world = WorldRoot(unpacked)
                    ?? throw new InvalidDataException(Loc.T("В архиве нет мира: не найден level.dat."));
                var target = FreeFolder(saves, item.Name);
                // Source and target both lie under saves, so the move stays on one volume.
                Directory.Move(world, target);
                return Path.GetFileName(target);
            });
            Status = Loc.F("Мир «{0}» скачан в сборку, папка {1}.", item.Name, folder);
            WorldsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (error is CloudSaveException or HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Clears the "downloading" text so that only the error remains.
            Status = null;
            ErrorMessage = Loc.T("Мир не скачан: ") + error.Message;
        }
        finally
        {
            // Runs after success too: if the world was the archive root, the temp folder has
            // already moved away; if it was a subfolder, the empty shell is deleted here.
            TryDelete(zip, unpacked);
            IsBusy = false;
        }
    }

    /// <summary>Удаляет мир из облака после подтверждения; миры в сборках остаются.</summary>
    private async Task DeleteAsync(CloudSaveItem item)
    {
        if (_client == null || _dialogs == null || IsBusy)
        {
            return;
        }

        if (!await _dialogs.ConfirmAsync(
                Loc.F("Удалить «{0}» из облака?", item.Name),
                Loc.T("Мир исчезнет из облака. Миры в папках сборок останутся."),
                Loc.T("Удалить"),
                true,
                [item.Details]))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _client.DeleteAsync(item.Save.Id, CancellationToken.None);
            // Removed locally without refetching, so the quota text stays as it was until the next
            // refresh.
            Saves.Remove(item);
            Status = Loc.F("Мир «{0}» удалён из облака.", item.Name);
        }
        catch (Exception error) when (error is CloudSaveException or HttpRequestException or TaskCanceledException)
        {
            ErrorMessage = Loc.T("Мир не удалён: ") + error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Мир лежит в корне архива или в единственной папке внутри него.
    private static string? WorldRoot(string folder)
    {
        // The archive root itself is the world.
        if (File.Exists(Path.Combine(folder, "level.dat")))
        {
            return folder;
        }

        var children = Directory.GetDirectories(folder);
        // Exactly one subfolder is accepted; with two folders, null is returned even if one holds
        // level.dat.
        return children.Length == 1 && File.Exists(Path.Combine(children[0], "level.dat")) ? children[0] : null;
    }

    private static string FreeFolder(string saves, string worldName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and edge dots and spaces are trimmed: "A/B. " becomes
        // "A_B".
        var name = new string(worldName.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim('.', ' ');
        if (name.Length == 0)
        {
            // A name made only of invalid or trimmed characters falls back to "world".
            name = "world";
        }

        var target = Path.Combine(saves, name);
        // Files count as taken too: if "A_B" exists, "A_B (2)" is tried, then "A_B (3)", and so
        // on.
        for (var number = 2; Directory.Exists(target) || File.Exists(target); number++)
        {
            target = Path.Combine(saves, $"{name} ({number})");
        }

        return target;
    }

    private static void TryDelete(string zip, string folder)
    {
        // Cleanup failures are swallowed so they never hide the download's own result.
        try
        {
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }

            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Временный архив не убрался — мир уже на месте, скачивание от этого не страдает.
        }
    }
}
