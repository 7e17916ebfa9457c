/*
 * Offers a fixed list of three game versions and simulates installing one. The install creates the
 * version folder, reports stepped progress and writes a small marker JSON file.
 */
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Services.Builds;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockGameVersionService : IGameVersionService
{
    public Task<IReadOnlyList<GameVersion>> GetAvailableVersionsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<GameVersion>>(new[]
        {
            new GameVersion("1.20.1", "release", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", DateTimeOffset.Parse("2023-06-12T13:25:51Z"), true),
            new GameVersion("1.21.1", "release", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", DateTimeOffset.Parse("2024-08-08T12:24:45Z"), false),
            new GameVersion("1.19.4", "release", "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", DateTimeOffset.Parse("2023-03-14T12:56:18Z"), false)
        });

    public async Task InstallVersionAsync(string versionId, string targetDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.Combine(targetDirectory, "versions", versionId));
        // Eleven steps report 0.0 through 1.0 in tenths, about 70 ms apart. Cancellation is
        // checked before each report.
        for (var i = 0; i <= 10; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(i / 10d);
            await Task.Delay(70, cancellationToken);
        }
        // The doubled braces in the interpolated string become literal braces; for version
        // "1.20.1" the file holds {"id":"1.20.1","demo":true}.
        await File.WriteAllTextAsync(Path.Combine(targetDirectory, "versions", versionId, "version.json"), $"{{\"id\":\"{versionId}\",\"demo\":true}}", cancellationToken);
    }
}
