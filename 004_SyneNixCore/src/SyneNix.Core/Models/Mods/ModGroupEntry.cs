/*
 * One group item, giving its source, content type, version, and whether it is enabled by default
 * or required.
 */
namespace SyneNix.Core.Models.Mods;

public sealed record ModGroupEntry(
    string ProjectId,
    ModSourceKind Source,
    LauncherContentType ContentType,
    string Name,
    string Version,
    bool EnabledByDefault,
    bool Required);
