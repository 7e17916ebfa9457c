namespace SyneNix.Core.Models.Java;

/// <param name="MinecraftVersion">
///     Minecraft version id
/// </param>
/// <param name="Loader">
///     Loader
/// </param>
/// <param name="RequiredMajorVersion"></param>
/// <param name="Reason">
///     Human readable reason for the requirement.
///     Don't use it for detection logic, or it will be broken when we change the language.
/// </param>
public sealed record JavaRequirement(
    string MinecraftVersion,
    string Loader,
    int RequiredMajorVersion,
    string Reason);
