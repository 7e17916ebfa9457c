/*
 * Implements the launcher update service without contacting any server. CheckAsync always reports
 * the caller's current version as the latest, with no update available, no hash and no key id.
 * DownloadAndStageAsync writes a short text file into a per-version folder under the staging root,
 * passes it to the injected package verifier, and copies the verifier's two flags into the
 * returned package. Progress is reported once, as 1, after verification finishes.
 */
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;

namespace SyneNix.Infrastructure.Security.Updates;

public sealed class StubLauncherUpdateService : ILauncherUpdateService
{
    private readonly ILauncherUpdatePackageVerifier _verifier;

    public StubLauncherUpdateService(ILauncherUpdatePackageVerifier verifier)
    {
        _verifier = verifier;
    }

    public Task<LauncherUpdateInfo> CheckAsync(
        string currentVersion,
        string channel,
        CancellationToken cancellationToken)
    {
        // DownloadUrl is empty and Sha256 and SignatureKeyId are null, so no download location or
        // hash is offered.
        return Task.FromResult(new LauncherUpdateInfo(
            CurrentVersion: currentVersion,
            LatestVersion: currentVersion,
            Channel: channel,
            UpdateAvailable: false,
            DownloadUrl: string.Empty,
            PublishedAtUtc: DateTimeOffset.UtcNow,
            ReleaseNotes: "Update verification is temporarily stubbed. The launcher has the SHA-256 and RSA verification pipeline wired for the production version server.",
            Sha256: null,
            Signature: "RS256",
            SignatureKeyId: null));
    }

    public async Task<LauncherUpdatePackage> DownloadAndStageAsync(
        LauncherUpdateInfo update,
        string stagingRoot,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The folder is named after update.LatestVersion, for example stagingRoot/1.2.0.
        // CreateDirectory does nothing if the folder exists, and WriteAllTextAsync overwrites any
        // earlier file at the same path.
        var stagingDirectory = Path.Combine(stagingRoot, update.LatestVersion);
        Directory.CreateDirectory(stagingDirectory);

        var packagePath = Path.Combine(
            stagingDirectory,
            $"ft-launcher-{update.LatestVersion}.verification-stub");

        await File.WriteAllTextAsync(
            packagePath,
            $"CalbeTia Launcher update verification stub for {update.LatestVersion}.",
            cancellationToken);

        // A failed check does not throw here; the outcome reaches the caller only through the two
        // verification flags.
        var verification = await _verifier.VerifyAsync(packagePath, update, cancellationToken);
        progress?.Report(1);

        return new LauncherUpdatePackage(
            Info: update,
            PackagePath: packagePath,
            StagingDirectory: stagingDirectory,
            Sha256Verified: verification.Sha256Verified,
            SignatureVerified: verification.SignatureVerified,
            NextStep: "Stub package staged. Production rollout should swap StubLauncherUpdateService for HttpLauncherUpdateService.");
    }
}
