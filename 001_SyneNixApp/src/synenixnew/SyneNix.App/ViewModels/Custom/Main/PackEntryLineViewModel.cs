namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// UI cell for one pack row: title + short meta line.
/// </summary>
public sealed class PackEntryLineViewModel
{
    public string Name { get; }

    public string Details { get; }
}
