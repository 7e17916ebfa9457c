/*
 * Fakes launcher updates around a fixed latest version, "0.8.0". Staging writes a text placeholder
 * where the package would go.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockLauncherUpdateService : ILauncherUpdateService
{
    /// <summary>
    /// The fourth argument is true unless the current version equals "0.8.0" ignoring case; "0.7.2"
    /// gives true and "0.8.0" gives false.
    /// </summary>
    public Task<LauncherUpdateInfo> CheckAsync(string currentVersion, string channel, CancellationToken cancellationToken)
        => Task.FromResult(new LauncherUpdateInfo(
            currentVersion,
            "0.8.0",
            channel,
            !string.Equals(currentVersion, "0.8.0", StringComparison.OrdinalIgnoreCase),
            "https://updates.example/update/ft-launcher-0.8.0.zip",
            "sha256:demo",
            DateTimeOffset.UtcNow.AddDays(-1),
            Loc.T("Новый интерфейс, мод-браузер, локальные серверы и Drasl launch settings."),
            null,
            "RS256",
            null,
            null));

    public async Task<LauncherUpdatePackage> DownloadAndStageAsync(LauncherUpdateInfo update, string stagingRoot, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The package lands in stagingRoot/0.8.0/ft-launcher-0.8.0.zip. Progress is reported once
        // at 1, after the write.
        var dir = Path.Combine(stagingRoot, update.LatestVersion);
        Directory.CreateDirectory(dir);
        var packagePath = Path.Combine(dir, $"ft-launcher-{update.LatestVersion}.zip");
        await File.WriteAllTextAsync(packagePath, "mock update package", cancellationToken);
        progress?.Report(1);
        return new LauncherUpdatePackage(update, packagePath, dir, true, true, "Mock package staged.");
    }
}
