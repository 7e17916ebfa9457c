/*
 * Tests LauncherUpdateApplier with the real updater assembly, brought in through the updater
 * extern alias. Each test gets a fresh root holding an install directory with a 2.2.0 release
 * manifest. Apply hands the applier a request naming that directory, a package path, a backup
 * folder, the updater dll, extra restart arguments, an optional SHA-256 and the target version.
 * With a matching hash the updater starts, the LaunchGate starts refusing launches, and the test
 * polls until the updater finishes. With no hash nothing starts and launching stays allowed.
 */
extern alias updater;

using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Services.External.LauncherUpdates;

namespace SyneNix.Tests.Infrastructure;

public sealed class LauncherUpdateApplierTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private readonly string _root = TestDataRoot.NewPaths().Root;
    private readonly LaunchGate _gate = new();

    // The launcher the updater waits for: a process that has already exited, so the swap starts at once.
    private readonly int _exitedLauncher = ExitedProcessId();

    private string InstallDir => Path.Combine(_root, "install");

    [Fact]
    public async Task TheRealUpdaterAppliesThePackageOnceTheLauncherHasExited()
    {
        var result = await Apply(Sha256(MakePackage()));

        Assert.True(result.Started, result.Message);
        // A started update makes the gate refuse game launches.
        Assert.NotNull(_gate.LaunchRefusal);
        // Each part must appear in the updater command line in this order, with the extra --theme
        // argument after the updater's own flags.
        var order = new[] { " apply ", " --package ", " --install-dir ", " --backup-dir ", " --sha256 ", " --version 2.3.0 ",
            " --wait-for " + _exitedLauncher.ToString(CultureInfo.InvariantCulture) + " ", " --restart ", " --restarted ", " --theme" }
            .Select(part => result.CommandLine.IndexOf(part, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, order);
        // Comparing the indexes with their sorted copy checks the order.
        Assert.Equal(order.Order(), order);

        var applied = Path.Combine(InstallDir, "update.applied");
        // Polls every 250 ms, for up to 30 seconds, until the update.applied marker appears in the
        // install directory.
        for (var waited = 0; waited < 30_000 && !File.Exists(applied); waited += 250)
        {
            await Task.Delay(250, None);
        }

        Assert.True(File.Exists(applied));
        // The file that only the package contains shows that its content was copied into place.
        Assert.Equal("new", await File.ReadAllTextAsync(Path.Combine(InstallDir, "lib", "added.dll"), None));
    }

    [Fact]
    public async Task APackageWithoutAHashIsRefusedAndTheGameStaysLaunchable()
    {
        // A null hash is refused before any updater process starts.
        var result = await Apply(null);

        Assert.False(result.Started);
        // LaunchRefusal stays null, so a refused update leaves games launchable.
        Assert.Null(_gate.LaunchRefusal);
    }

    private Task<LauncherUpdateApplyResult> Apply(string? sha256)
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "release-manifest.json"), """{"version":"2.2.0"}""");
        // Assembly.Location gives the updater dll path through a type from the aliased assembly.
        var updaterDll = typeof(updater::SyneNix.Updater.UpdateInstaller).Assembly.Location;
        return new LauncherUpdateApplier(_gate, NullLogger<LauncherUpdateApplier>.Instance, _exitedLauncher).StartApplyAsync(
            new LauncherUpdateApplyRequest(
                Path.Combine(_root, "missing", "SyneNix.App.exe"),
                InstallDir,
                Path.Combine(_root, "package.zip"),
                Path.Combine(_root, "backup"),
                updaterDll,
                ["--theme", "dark"],
                sha256,
                "2.3.0"),
            None);
    }

    private string MakePackage()
    {
        var path = Path.Combine(_root, "package.zip");
        // The zip holds a 2.3.0 release manifest and one new library file, and it is closed before
        // being hashed.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in new[] { ("release-manifest.json", """{"version":"2.3.0"}"""), ("lib/added.dll", "new") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        return path;
    }

    /// <summary>
    /// Upper-case hex of the package's SHA-256, passed as the expected hash.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private static int ExitedProcessId()
    {
        // Redirecting output keeps the version text out of the test run's console, and WaitForExit
        // returns only once the process has ended.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        process.WaitForExit();
        return process.Id;
    }
}
