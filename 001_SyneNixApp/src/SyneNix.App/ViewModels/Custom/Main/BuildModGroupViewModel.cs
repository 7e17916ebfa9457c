using SyneNix.App.Services.Mods;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Группа модов, подключённая к сборке: её название и сколько в ней модов.</summary>
public sealed class BuildModGroupViewModel(ModGroup group)
{
    public ModGroup Group { get; } = group;

    public string Name => Group.Name;

    /// <summary>Родная группа сборки или пакет клиентских модов, а не общий набор.</summary>
    public bool IsOwn => BuildModsService.IsOwnGroup(Group);

    /// <summary>
    /// Both texts show the same entry count. Only the wording tells the build's own group apart
    /// from a shared set.
    /// </summary>
    public string Description => IsOwn
        ? Loc.F("Моды этой сборки: {0}", Group.Entries.Count)
        : Loc.F("Набор модов: {0}", Group.Entries.Count);
}
