using SyneNix.Core.Models.Mods;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// UI cell for one pack row: title + short meta line.
/// </summary>
public sealed class PackEntryLineViewModel
{
    public PackEntryLineViewModel(ModGroupEntry entry)
    {
        Name = entry.Name;
        // A blank version drops the separator, leaving just the source.
        Details = string.IsNullOrWhiteSpace(entry.Version)
            ? entry.Source.ToString()
            : $"{entry.Source} · {entry.Version}";
    }

    public string Name { get; }

    public string Details { get; }
}
