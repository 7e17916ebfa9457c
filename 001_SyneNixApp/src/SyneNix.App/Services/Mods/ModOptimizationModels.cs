using SyneNix.Core.Models.Mods;

namespace SyneNix.App.Services.Mods;

/// <summary>
/// A built entry tagged with which group it came from.
/// </summary>
public sealed record BuildModEntry(
    ModGroupEntry Entry,
    Guid GroupId,
    string GroupName,
    bool IsOwn);

/// <summary>
/// A modpack mod whose function the user already has covered elsewhere, with why
/// and whether the suggestion is checked by default.
/// </summary>
public sealed record OptimizationCandidate(
    ModGroupEntry Entry,
    string Purpose,
    string Reason,
    bool SelectedByDefault);
