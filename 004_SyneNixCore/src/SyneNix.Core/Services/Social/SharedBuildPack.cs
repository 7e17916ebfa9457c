using SyneNix.Core.Models.Social;

namespace SyneNix.Core.Services.Social;

/// <summary>
/// A share bundle read down to its files: every mod and shader pack below the
/// chosen root in one flat list of entries (same shape <c>ModpackService</c>
/// uses), symlinks dropped as they are off-limits elsewhere, oversized and
/// extra files collected by name.
/// </summary>
public sealed record SharedBuildPack(
    IReadOnlyList<SharedBuildFile> Files,
    IReadOnlyList<string> SkippedFiles);
