/*
 * Checks that BuildDiagnostics reports a problem naming a build's Minecraft version while that
 * version's JSON is missing from the game directory. Once the file is written, no problem-level
 * check remains. OneJava gives the diagnostics a single Java 17 installation and a requirement
 * that defaults to major 17.
 */
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Launching;

namespace SyneNix.Tests.Infrastructure;

public sealed class BuildDiagnosticsTests
{
    [Fact]
    public async Task AMissingMinecraftVersionIsAProblemUntilItIsInstalled()
    {
        CancellationToken none = CancellationToken.None;
        AppPaths paths = TestDataRoot.NewPaths();
        var instances = new JsonInstanceManagerService(paths);
        GameInstanceProfile build = await instances.CreateAsync(new CreateInstanceRequest(
            "Новая", "1.20.1", "vanilla", null, new InstanceRuntimeSettings(), []), none);
        var diagnostics = new BuildDiagnostics(instances, new OneJava(), paths);

        // Exactly one problem-level check is expected, and its message must name the version.
        BuildCheck missing = Assert.Single(await diagnostics.RunAsync(build.Instance.Id, none),
            check => check.Level == DiagnosticLevel.Problem);
        Assert.Contains("1.20.1", missing.Message);

        // The version file goes at versions/1.20.1/1.20.1.json under the game directory; its
        // javaVersion major of 17 matches OneJava's installation.
        string version = Path.Combine(paths.GameDirectory, "versions", "1.20.1", "1.20.1.json");
        Directory.CreateDirectory(Path.GetDirectoryName(version)!);
        await File.WriteAllTextAsync(version, """{"id":"1.20.1","javaVersion":{"majorVersion":17}}""", none);

        Assert.DoesNotContain(await diagnostics.RunAsync(build.Instance.Id, none),
            check => check.Level == DiagnosticLevel.Problem);
    }

    /// <summary>
    /// Returns one installation with major version 17. ChooseBestJava takes the first installation
    /// whose major matches the required one, or the first of all if none is required.
    /// GetRequirement defaults to 17.
    /// </summary>
    private sealed class OneJava : IJavaResolver
    {
        public Task<IReadOnlyList<JavaInstallation>> FindInstalledJavaAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<JavaInstallation>>([new("/opt/java/bin/java", "17.0.9", 17, true)]);

        public JavaInstallation? ChooseBestJava(string minecraftVersion, string loader,
            IReadOnlyList<JavaInstallation> installations, bool preferNewest = false, int? mojangRequiredMajor = null) =>
            installations.FirstOrDefault(java => mojangRequiredMajor is null || java.MajorVersion == mojangRequiredMajor);

        public JavaRequirement GetRequirement(string minecraftVersion, string loader, int? mojangRequiredMajor = null) =>
            new(minecraftVersion, loader, mojangRequiredMajor ?? 17, "test");
    }
}
