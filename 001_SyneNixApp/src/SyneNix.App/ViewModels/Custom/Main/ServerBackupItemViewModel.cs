/*
 * Shows one instance backup as a list row: the local creation time and a line with size in
 * megabytes and the backup reason are computed once at construction, and the restore command
 * passes the row to the owner's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Instances;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class ServerBackupItemViewModel(
	InstanceBackup backup,
	Func<ServerBackupItemViewModel, Task> restore) : ObservableObject
{
	public InstanceBackup Backup { get; } = backup;
	public string DateText { get; } = backup.CreatedAtUtc.ToLocalTime()
		.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
	public string Details { get; } = Loc.F("{0:0.#} МБ · {1}",
		backup.SizeBytes / 1024d / 1024d,
		backup.Reason == "beforerestore" ? Loc.T("перед возвратом копии") : Loc.T("вручную"));

	[RelayCommand]
	private Task RestoreAsync() => restore(this);
}
