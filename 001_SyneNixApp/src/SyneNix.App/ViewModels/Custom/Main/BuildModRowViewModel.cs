/*
 * Presents one BuildModEntry as a row and hands its remove and detach commands to callbacks from
 * the owner, which receive this row.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Mods;
using SyneNix.Core.Localization;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>One entry of the assembled build: an own mod or one brought in with a pack.</summary>
public sealed partial class BuildModRowViewModel : ObservableObject
{
    /// <summary>
    /// Callbacks are stored without null checks, so a null one throws only when its command runs.
    /// </summary>
    private System.Func<BuildModRowViewModel, Task> remove;
    private System.Func<BuildModRowViewModel, Task> detach;

    public BuildModRowViewModel(BuildModEntry entry, System.Func<BuildModRowViewModel, Task> remove, System.Func<BuildModRowViewModel, Task> detach)
    {
        this.remove = remove;
        this.detach = detach;
        Entry = entry;
    }

    public BuildModEntry Entry { get; }

    public string Name => Entry.Entry.Name;

    /// <summary>
    /// Own entries show a fixed localized label, and pack entries fill the localized pattern with
    /// GroupName.
    /// </summary>
    public string Details => Entry.IsOwn ? Loc.T("добавлен в сборку") : Loc.F("из «{0}»", Entry.GroupName);

    public bool IsOwn => Entry.IsOwn;

    public bool IsFromPack => !Entry.IsOwn;

    /// <summary>
    /// The generated RemoveCommand and DetachCommand pass this row back so the owner can tell which
    /// entry to act on.
    /// </summary>
    [RelayCommand]
    private Task RemoveAsync() => this.remove(this);

    [RelayCommand]
    private Task DetachAsync() => this.detach(this);
}
