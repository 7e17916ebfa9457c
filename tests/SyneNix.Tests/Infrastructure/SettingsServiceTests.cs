/*
 * Checks SecureSettingsService, which wraps JsonSettingsService and FileSecretStore on one data
 * root. A saved CurseForge key must come back on load but never appear in the settings file text.
 * A truncated settings file must load as a default LauncherSettings and leave exactly one
 * "settings.json.bad-*" copy beside it.
 */
using SyneNix.Core.Models.Settings;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.Infrastructure.Persistence.Settings;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Tests.Infrastructure;

public sealed class SettingsServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task SecretsStayOutOfTheFileAndACorruptFileLoadsAsDefaults()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        await Open(paths).SaveAsync(new LauncherSettings { CurseForgeApiKey = "cf-key-4711", MaxMemoryMb = 8192 }, None);

        Assert.DoesNotContain("cf-key-4711", await File.ReadAllTextAsync(paths.SettingsFile));
        LauncherSettings loaded = await Open(paths).LoadAsync(None);
        Assert.Equal(("cf-key-4711", 8192), (loaded.CurseForgeApiKey, loaded.MaxMemoryMb));

        // The JSON stops after a property name, so parsing fails.
        await File.WriteAllTextAsync(paths.SettingsFile, "{ \"maxMemoryMb\": ");
        Assert.Equal(new LauncherSettings(), await Open(paths).LoadAsync(None));
        Assert.Single(Directory.GetFiles(paths.Root, "settings.json.bad-*"));
    }

    /// <summary>
    /// A new service pair per call, so each load reads from disk rather than from an earlier
    /// object's memory.
    /// </summary>
    private static SecureSettingsService Open(AppPaths paths) => new(new JsonSettingsService(paths), new FileSecretStore(paths));
}
