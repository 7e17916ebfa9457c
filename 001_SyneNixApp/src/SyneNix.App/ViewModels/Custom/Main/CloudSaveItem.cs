/*
 * Wraps one cloud save record for a list view: it builds a one-line summary of the save and
 * exposes download and delete commands that pass the item back to callbacks supplied by its owner.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Storage;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.CloudSaves;

namespace SyneNix.App.ViewModels.Custom.Main;

public sealed partial class CloudSaveItem : ObservableObject
{
    private readonly string? _currentBuild;
    private readonly Func<CloudSaveItem, Task> _download;
    private readonly Func<CloudSaveItem, Task> _delete;

    public CloudSaveItem(
        CloudSaveInfo save,
        string? currentBuild,
        Func<CloudSaveItem, Task> download,
        Func<CloudSaveItem, Task> delete)
    {
        _currentBuild = currentBuild;
        _download = download;
        _delete = delete;
        Save = save;
    }

    public CloudSaveInfo Save { get; }

    public string Name => Save.WorldName;

    /// <summary>строка с деталями: сборка · версия MC · размер · дата на этой машине</summary>
    public string Details
    {
        get
        {
            // Converted to local time and formatted with the invariant culture, so the fixed
            // dd.MM.yyyy HH:mm pattern appears whatever the UI culture is.
            var updated = Save.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            // A blank build name or version becomes null and is filtered out, so a save without a
            // build shows only version, size and date, with no empty separators.
            return string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(Save.BuildName)
                    ? null
                    : Loc.F("сборка «{0}»", Save.BuildName!),
                string.IsNullOrWhiteSpace(Save.MinecraftVersion)
                    ? null
                    : $"Minecraft {Save.MinecraftVersion}",
                StorageUsage.Format(Save.SizeBytes),
                updated,
            }.Where(part => part is not null));
        }
    }

    /// <summary>
    /// False whenever no current build was given; otherwise the build names must match, ignoring
    /// case.
    /// </summary>
    public bool FromThisBuild =>
        _currentBuild is not null
            && string.Equals(Save.BuildName, _currentBuild, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The generated command forwards this item to the owner's download callback.
    /// </summary>
    [RelayCommand]
    private Task DownloadAsync() => _download(this);

    [RelayCommand]
    private Task DeleteAsync() => _delete(this);
}
