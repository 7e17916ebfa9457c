/*
 * Resolves and installs mods for a fabric 1.20.1 build from the Modrinth catalog provided by
 * standIn.Settings. Asking for Swift Render must also bring in its required library. The
 * downloaded files must match the listed SHA-1 and SHA-512 hashes, and progress must end at 1. An
 * older jar recorded in InstalledModsLedger is removed, while a jar the ledger never saw stays.
 * Asking for a mod with no version fitting the build gives one required problem that names the
 * mod.
 */
using System.Security.Cryptography;
using SyneNix.Core.Models.Mods;
using SyneNix.Infrastructure.Services.Minecraft.Mods;

namespace SyneNix.Tests.Infrastructure;

/// <summary>Mods of a build resolved and installed from the stand-in's Modrinth catalogue.</summary>
public sealed class ModDependencyResolverServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AModComesWithItsRequiredLibraryAndAModWithoutAFittingVersionIsARequiredProblem()
    {
        ModDependencyResolverService resolver = new(new HttpClient(), new MemorySettings(standIn.Settings));
        // A fresh instance folder with an empty mods subfolder, under the run's own root.
        string instance = Directory.CreateDirectory(Path.Combine(TestDataRoot.NewPaths().Root, "instances", "build")).FullName;
        string mods = Directory.CreateDirectory(Path.Combine(instance, "mods")).FullName;
        string older = Path.Combine(mods, "swift-render-0.4.0.jar");
        string players = Path.Combine(mods, "players-own.jar");
        File.WriteAllText(older, "an earlier install");
        File.WriteAllText(players, "put there by the player");
        // Only the older jar is recorded in the ledger, so the players jar counts as not installed
        // by the launcher.
        InstalledModsLedger.Reconcile(instance, [older], DateTimeOffset.UtcNow);
        ModDependencyResolveRequest request = new("1.20.1", "fabric", mods,
            [new("swift-render", ModSourceKind.Modrinth, LauncherContentType.Mod, "Swift Render", string.Empty, true, true)], false, false);
        // Receives every progress value from InstallAsync, in order.
        List<double> reported = [];

        ModDependencyResolveResult resolved = await resolver.ResolveAsync(request, None);
        ModInstallResult installed = await resolver.InstallAsync(request, new Recorder(reported.Add), None);
        // Same request with the entry swapped for Ore Lantern; every other field stays the same.
        ModDependencyResolveResult forge = await resolver.ResolveAsync(request with
        {
            Entries = [new("ore-lantern", ModSourceKind.Modrinth, LauncherContentType.Mod, "Ore Lantern", string.Empty, true, true)],
        }, None);

        Assert.True(resolved.IsComplete);
        // Besides Sw1fTr3n itself, the plan holds Lq7cR2aX as its required library, compared in
        // sorted order.
        Assert.Equal(["Lq7cR2aX", "Sw1fTr3n"], resolved.Files.Select(file => file.ProjectId).Order());
        Assert.Equal(resolved.Files.Select(file => file.FileName).Order(), installed.InstalledFiles.Order());
        // Each planned file must be on disk with both of the hashes the plan names for it.
        foreach (ModFilePlan file in resolved.Files)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(mods, file.FileName));
            Assert.Equal(file.Sha1, Convert.ToHexStringLower(SHA1.HashData(bytes)));
            Assert.Equal(file.Sha512, Convert.ToHexStringLower(SHA512.HashData(bytes)));
        }

        Assert.Equal(1d, reported[^1]);
        // The earlier install recorded in the ledger is gone, while the unrecorded file survives.
        Assert.False(File.Exists(older));
        Assert.True(File.Exists(players));
        Assert.False(forge.IsComplete);
        ModResolutionProblem problem = Assert.Single(forge.Problems!);
        Assert.True(problem.Required);
        Assert.Contains("Ore Lantern", problem.Reason);
    }

    /// <summary>
    /// Calls the callback synchronously on each Report, so every value is in the list by the time
    /// InstallAsync returns. Progress&lt;T&gt; instead posts its callbacks, which may run later.
    /// </summary>
    private sealed class Recorder(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
