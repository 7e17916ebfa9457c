/*
 * Represents one local server as a selectable list row. Id, Name and Address are fixed when the
 * row is created, while Profile is swapped through Update so the shown state, version text and
 * invite flag follow the server; the select command hands the row to a callback owned by the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Servers;
using System;
using System.Threading.Tasks;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class LocalServerItemViewModel(
	LocalServerProfile profile,
	string address,
	Func<LocalServerItemViewModel, Task> select) : ObservableObject
{
	/// <summary>
	/// Copied once from the first profile, so later Update calls do not change the id or name
	/// shown.
	/// </summary>
	public Guid Id { get; } = profile.Id;
	public string Name { get; } = profile.Name;
	public string Address { get; } = address;

	[ObservableProperty]
	public partial LocalServerProfile Profile { get; private set; } = profile;

	[ObservableProperty]
	public partial bool IsSelected { get; set; }

	public string VersionText => Loc.F("Minecraft {0} · порт {1}", Profile.MinecraftVersion, Profile.Port);
	public bool IsRunning => Profile.State is LocalServerState.Running or LocalServerState.Starting;
	public bool IsStopped => !IsRunning;
	public bool HasInvite => !string.IsNullOrWhiteSpace(Profile.WorldSessionKey);

	public string StateText => Profile.State switch
	{
		LocalServerState.Running => Loc.T("Работает"),
		LocalServerState.Starting => Loc.T("Запускается"),
		LocalServerState.Stopping => Loc.T("Останавливается"),
		LocalServerState.Installing => Loc.T("Устанавливается"),
		LocalServerState.Crashed => Loc.T("Упал — смотрите консоль"),
		_ => Loc.T("Остановлен")
	};

	public void Update(LocalServerProfile updated)
	{
		Profile = updated;
		// The generated Profile setter only raises a change for Profile itself, so every computed
		// property that reads it is raised here by hand.
		OnPropertyChanged(nameof(StateText));
		OnPropertyChanged(nameof(IsRunning));
		OnPropertyChanged(nameof(IsStopped));
		OnPropertyChanged(nameof(HasInvite));
		OnPropertyChanged(nameof(VersionText));
	}

	[RelayCommand]
	private Task SelectAsync() => select(this);
}
