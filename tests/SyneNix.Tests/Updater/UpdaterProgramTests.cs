/*
 * Drives the updater program in-process by invoking its assembly's entry point with command-line
 * arguments and checking the exit code. Each test starts from a temporary install that holds a
 * 2.2.1 release manifest and an app dll reading old. Zip packages are built on the fly with a
 * release manifest of the chosen version, then hashed for the --sha256 argument. One test applies
 * a newer package and rolls it back. A theory checks that a wrong hash, an escaping entry or a
 * version that is not newer each yield their own exit code and leave the install untouched.
 */
extern alias updater;

using System.IO.Compression;
using System.Security.Cryptography;

namespace SyneNix.Tests.Updater;

public sealed class UpdaterProgramTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, deleted in Dispose, so packages, install and backup
    /// folders never clash across tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("synenix-updater-").FullName;

    private string InstallDir => Path.Combine(_root, "install");

    public UpdaterProgramTests()
    {
        Directory.CreateDirectory(InstallDir);
        File.WriteAllText(Path.Combine(InstallDir, "release-manifest.json"), """{"version":"2.2.1"}""");
        File.WriteAllText(Path.Combine(InstallDir, "SyneNix.App.dll"), "old");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ApplyReplacesTheInstallAndRollbackRestoresIt()
    {
        string package = MakePackage("2.2.2", ("SyneNix.App.dll", "new"), ("lib/added.dll", "added"));

        // Apply is given the package's real hash and matching version; exit code 0 is success and
        // leaves an update.applied marker.
        Assert.Equal(0, Run("apply", "--package", package, "--install-dir", InstallDir, "--backup-dir", Path.Combine(_root, "backup"),
            "--sha256", Sha256(package), "--version", "2.2.2"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(InstallDir, "SyneNix.App.dll")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "lib", "added.dll")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "update.applied")));

        // Rollback needs only the install dir and must restore the pre-apply state: old dll, 2.2.1
        // manifest, no added file.
        Assert.Equal(0, Run("rollback", "--install-dir", InstallDir));
        Assert.Equal("old", File.ReadAllText(Path.Combine(InstallDir, "SyneNix.App.dll")));
        Assert.Contains("2.2.1", File.ReadAllText(Path.Combine(InstallDir, "release-manifest.json")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "lib", "added.dll")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "update.pending.json")));
    }

    [Theory]
    [InlineData("wrong-hash", 3)]
    [InlineData("escaping-entry", 4)]
    [InlineData("not-newer", 6)]
    public void ApplyRefusesABadPackageAndLeavesTheInstallAlone(string fault, int exitCode)
    {
        string package = fault switch
        {
            "escaping-entry" => MakePackage("2.2.2", ("../outside.dll", "evil")),
            "not-newer" => MakePackage("2.2.1-beta.3", ("SyneNix.App.dll", "older")),
            _ => MakePackage("2.2.2", ("SyneNix.App.dll", "new")),
        };
        // This is a hash string of the right length that is not the package's own.
        string hash = fault == "wrong-hash" ? new string('0', 64) : Sha256(package);
        // 2.2.1-beta.3 is a prerelease of the installed 2.2.1, so under semantic versioning it
        // sorts lower.
        string version = fault == "not-newer" ? "2.2.1-beta.3" : "2.2.2";

        Assert.Equal(exitCode, Run("apply", "--package", package, "--install-dir", InstallDir, "--backup-dir", Path.Combine(_root, "backup"),
            "--sha256", hash, "--version", version));
        Assert.Equal("old", File.ReadAllText(Path.Combine(InstallDir, "SyneNix.App.dll")));
        // The entry ../outside.dll would resolve to the root beside install; it must not be
        // written there.
        Assert.False(File.Exists(Path.Combine(_root, "outside.dll")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "update.applied")));
    }

    /// <summary>
    /// Calls the entry point of the assembly behind the updater alias, passing the arguments as its
    /// single string-array parameter, and unboxes the returned int.
    /// </summary>
    private static int Run(params string[] args) =>
        (int)typeof(updater::SyneNix.Updater.UpdateInstaller).Assembly.EntryPoint!.Invoke(null, [args])!;

    private string MakePackage(string version, params (string Name, string Content)[] files)
    {
        string path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // A release-manifest.json with the given version is appended after the listed files in
        // every package.
        foreach ((string name, string content) in files.Append(("release-manifest.json", $$"""{"version":"{{version}}"}""")))
        {
            using StreamWriter writer = new(zip.CreateEntry(name).Open());
            writer.Write(content);
        }

        return path;
    }

    /// <summary>
    /// Hashes the whole file; Convert.ToHexString gives uppercase hex digits.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}
