using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Instances;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Одна резервная копия сборки в разделе «Копии»: когда сделана, объём, повод и возврат к ней.</summary>
public partial class BuildBackupViewModel(
    InstanceBackup backup,
    Func<BuildBackupViewModel, Task> restore) : ObservableObject
{
    public InstanceBackup Backup { get; } = backup;

    /// <summary>
    /// Local time with the invariant culture, so the pattern "dd.MM.yyyy HH:mm" is the same in
    /// every locale.
    /// </summary>
    public string Title { get; } = backup.CreatedAtUtc.ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Size in MiB with at most one decimal: 1 572 864 bytes shows as 1.5, and 2 097 152 shows as
    /// 2.
    /// </summary>
    public string Details { get; } = Loc.F("{0:0.#} МБ · {1}",
        backup.SizeBytes / 1024d / 1024d,
        ReasonText(backup.Reason));

    [RelayCommand]
    private Task RestoreAsync() => restore(this);

    // Повод копии записан в имени её файла: «manual», «mods», «before-restore».
    private static string ReasonText(string reason) => reason switch
    {
        "manual" => Loc.T("вручную"),
        "mods" => Loc.T("перед изменением модов"),
        "before-restore" => Loc.T("перед возвратом копии"),
        _ => reason
    };
}
