namespace SyneNix.Core.Services.Launching;

/// <summary>Which preparation categories a safe launch must not install (one for troubleshooting).</summary>
public sealed record SafeLaunchOptions(
    bool WithoutMods,
    bool WithoutPacks,
    bool WithoutCustomCommands,
    IReadOnlyList<string>? KeepMods = null)
{
    /// <summary>
    /// True if at least one category is skipped. KeepMods alone does not count.
    /// </summary>
    public bool Any => WithoutMods || WithoutPacks || WithoutCustomCommands;
}
