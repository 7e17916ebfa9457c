/*
 * Tests Sha256IntegrityService. A manifest of the mod folder is created and saved, then two mods
 * are changed on disk, and validation against a policy that denies a name fragment must list every
 * problem. ClientIntegrityReporter then reads the same manifest, and its report carries per-file
 * SHA-256 evidence.
 */
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Builds;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Integrity;

namespace SyneNix.Tests.Infrastructure;

public sealed class IntegrityServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ASavedManifestCatchesAChangedAMissingAndADeniedModAndIsReported()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        // Creating mods/extra in one call and taking its parent gives a mods folder with one jar
        // at the top and one in a subfolder.
        string mods = Directory.CreateDirectory(Path.Combine(paths.InstancesDirectory, "ft", "mods", "extra")).Parent!.FullName;
        await File.WriteAllTextAsync(Path.Combine(mods, "sodium.jar"), "sodium", None);
        await File.WriteAllTextAsync(Path.Combine(mods, "extra", "XRay-lite.jar"), "xray", None);
        string manifestPath = Path.Combine(paths.ManifestsDirectory, "ft.json");
        await new Sha256IntegrityService().SaveManifestAsync(
            await new Sha256IntegrityService().CreateManifestAsync("ft", "1.20.1", "fabric", mods, None), manifestPath, None);

        await File.WriteAllTextAsync(Path.Combine(mods, "extra", "XRay-lite.jar"), "xray, changed", None);
        File.Delete(Path.Combine(mods, "sodium.jar"));
        Sha256IntegrityService service = new();
        ModValidationResult result = await service.ValidateAsync(
            await service.LoadManifestAsync(manifestPath, None),
            new ModPolicy("p", DateTimeOffset.UtcNow, new Dictionary<string, string>(), new HashSet<string>(), ["xray"], false),
            None);

        Assert.False(result.IsAllowed);
        // Issue paths are relative and use forward slashes. The rewritten jar gets two issues, a
        // hash change and a denied name, since xray matches XRay-lite regardless of case. Ordinal
        // sorting makes the comparison independent of the order the service reports in.
        Assert.Equal(
            ["MOD_CHANGED extra/XRay-lite.jar", "MOD_DENIED_NAME extra/XRay-lite.jar", "MOD_MISSING sodium.jar"],
            result.Issues.Select(issue => $"{issue.Code} {issue.RelativePath}").Order(StringComparer.Ordinal));

        var report = await new ClientIntegrityReporter(service).CreateReportAsync("1.0.0", "ft", manifestPath, None);
        // Evidence is lower-case hex SHA-256 as recorded in the manifest, so the deleted jar still
        // appears with the hash of its original content.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("sodium"))), report.Evidence["sodium.jar"]);
        // Two entries, one for each file in the manifest.
        Assert.Equal(2, report.Evidence.Count);
    }
}
