/*
 * Declares how installed Java runtimes are found and how one is picked for a Minecraft version and
 * loader. ChooseBestJava takes a list of installations, such as the one FindInstalledJavaAsync
 * returns.
 */
using SyneNix.Core.Models.Java;
using SyneNix.Core.Models.Launching;

namespace SyneNix.Core.Services.Java;

public interface IJavaResolver
{
    Task<IReadOnlyList<JavaInstallation>> FindInstalledJavaAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle no fitting installation; preferNewest
    /// defaults to false and mojangRequiredMajor to null.
    /// </summary>
    JavaInstallation? ChooseBestJava(
        string minecraftVersion,
        string loader,
        IReadOnlyList<JavaInstallation> installations,
        bool preferNewest = false,
        int? mojangRequiredMajor = null);

    JavaRequirement GetRequirement(string minecraftVersion, string loader, int? mojangRequiredMajor = null);
}
