/*
 * Checks for launcher updates and downloads them. CheckAsync normalizes the channel, builds the
 * manifest address from the settings, fetches the manifest within a size cap, then parses and
 * verifies it. It rejects a manifest older than the newest publish time stored for that channel
 * and records newer ones. It then decides whether the version is offered and whether it is
 * mandatory. Apart from cancellation, failures come back as a LauncherUpdateInfo carrying
 * CheckError rather than as exceptions. DownloadAndStageAsync re-verifies the signature from that
 * info's own fields, streams the package into a per-version folder and enforces the declared size.
 * It then hands the file to the package verifier, deleting the folder on any failure.
 */
using System.Net;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using SyneNix.Core.Updates;
using SyneNix.Infrastructure.Security.Updates;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

/// <summary>
/// Launcher updates from the version server: <c>&lt;LauncherVersionManifestUrl&gt;/&lt;channel&gt;/&lt;platform&gt;.json</c>
/// is a schema-2 manifest (<see cref="UpdateManifestV2"/>). An update is offered only when the manifest is signed
/// by a trusted key, is not older than a manifest already seen for the channel and names a version above every
/// version installed so far; only such an update is downloaded and staged.
/// </summary>
public sealed class HttpLauncherUpdateService(
    HttpClient httpClient,
    ISettingsService settingsService,
    LauncherUpdateVerificationOptions verification,
    ILauncherUpdatePackageVerifier packageVerifier,
    LauncherUpdateStateStore stateStore) : ILauncherUpdateService
{
    /// <summary>
    /// Passed to StallAwareCopy for every package download.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The channel an update is looked for in: <c>beta</c>, or <c>stable</c> for anything else.</summary>
    public static string NormalizeChannel(string? channel)
        => string.Equals(channel?.Trim(), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";

    public async Task<LauncherUpdateInfo> CheckAsync(string currentVersion, string channel, CancellationToken cancellationToken)
    {
        channel = NormalizeChannel(channel);
        var platform = UpdateManifestV2.CurrentPlatform;
        // An empty CurrentPlatform means no builds exist for this platform, so the check stops
        // before any network call.
        if (string.IsNullOrEmpty(platform))
        {
            return Refused(currentVersion, channel, Loc.T("Обновления лаунчера для этой платформы не выпускаются."));
        }

        if (!LauncherSemVer.TryParse(currentVersion, out var current))
        {
            return Refused(currentVersion, channel, Loc.F("Версия лаунчера «{0}» не распознана: обновления не проверяются.", currentVersion));
        }

        var settings = await settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A malformed address leaves url null, so one message below covers both a bad address and
        // a disallowed scheme.
        Uri? url = null;
        try
        {
            url = ApiEndpoint.Build(settings.LauncherVersionManifestUrl, $"{channel}/{platform}.json");
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException)
        {
        }

        if (url is null || !IsAllowed(url))
        {
            return Refused(currentVersion, channel, Loc.T("Адрес сервера обновлений задан неверно."));
        }

        byte[] body;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Caps how much of the manifest body is read at UpdateManifestV2.MaxManifestBytes.
            request.Options.Set(ResponseLimitHandler.LimitOption, UpdateManifestV2.MaxManifestBytes);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A 404 gives a refusal with a null error, which reports no update and no fault.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Nothing is published for this channel and platform yet.
                return Refused(currentVersion, channel, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return Refused(currentVersion, channel, Loc.F("Сервер обновлений ответил ошибкой (HTTP {0}).", (int)response.StatusCode));
            }

            body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return Refused(currentVersion, channel, Loc.T("Не удалось связаться с сервером обновлений."));
        }

        var manifest = UpdateManifestV2.Parse(body, out var problem);
        if (manifest is null)
        {
            return Refused(currentVersion, channel, Loc.F("Манифест обновления повреждён или не поддерживается ({0}).", problem));
        }

        // Any non-null problem code fails the check. Describe still returns the version with
        // available set to false, so the player sees it but cannot install it.
        problem = manifest.Verify(verification.TrustedPublicKeysPemByKeyId, channel, platform, DateTimeOffset.UtcNow);
        if (problem is not null)
        {
            return Describe(manifest, currentVersion, false, problem == "UPDATE_SIGNATURE_INVALID"
                ? Loc.T("Обновление не подписано доверенным ключом: установить его нельзя.")
                : Loc.F("Манифест обновления не прошёл проверку ({0}).", problem));
        }

        var state = await stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // When the channel has no entry, seen stays at the default DateTimeOffset, so the check
        // below records the first manifest ever received.
        if (state.LastManifestPublishedAtUtc.TryGetValue(channel, out var seen) && manifest.PublishedAtUtc < seen)
        {
            // A correctly signed but older manifest is a replay that would hold the launcher on an old release.
            return Describe(manifest, currentVersion, false, Loc.T("Сервер обновлений прислал манифест старше уже полученного: он отклонён."));
        }

        if (manifest.PublishedAtUtc > seen)
        {
            // The delegate compares again with the value it is given, so the stored time only ever
            // moves forward.
            await stateStore.UpdateAsync(value =>
            {
                if (!value.LastManifestPublishedAtUtc.TryGetValue(channel, out var stored) || manifest.PublishedAtUtc > stored)
                {
                    value.LastManifestPublishedAtUtc[channel] = manifest.PublishedAtUtc;
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        // Never offered: a version at or below one ever installed (in any channel), or the one the player skipped.
        var available = manifest.Version > state.Floor(current)
            && !string.Equals(manifest.Version.ToString(), state.SkippedVersion, StringComparison.Ordinal);
        // This is set even when no update is offered: a current version of 1.2.0 with a minimum of
        // 1.3.0 is mandatory.
        return Describe(manifest, currentVersion, available, null) with { IsMandatory = current < manifest.MinimumSupportedVersion };
    }

    public async Task<LauncherUpdatePackage> DownloadAndStageAsync(
        LauncherUpdateInfo update,
        string stagingRoot,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The info is checked again instead of being trusted: it must be offered and error-free,
        // its signature must verify over its own fields, and its version must parse because it
        // names the staging folder.
        if (!update.UpdateAvailable || update.CheckError is not null || !SignedByTrustedKey(update)
            || !LauncherSemVer.TryParse(update.LatestVersion, out var version))
        {
            throw new InvalidDataException(Loc.T("Обновление не подтверждено доверенной подписью: загрузка отменена."));
        }

        if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var url) || !IsAllowed(url))
        {
            throw new InvalidDataException(Loc.T("У пакета обновления неверная ссылка."));
        }

        // The root is created before EnsureSpace asks about the drive that holds it.
        Directory.CreateDirectory(stagingRoot);
        EnsureSpace(stagingRoot, update.PackageSize);
        // The folder is named after the version, such as 1.4.0. A leftover from an earlier attempt
        // is removed so files from two downloads never mix.
        var stagingDirectory = Path.Combine(Path.GetFullPath(stagingRoot), version.ToString());
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);
        var packagePath = Path.Combine(stagingDirectory, $"ft-launcher-{version}.zip");
        // One exception instance serves both checks: too many bytes during the copy and too few
        // after it.
        var mismatch = new InvalidDataException(Loc.T("Пакет обновления не совпал по размеру с объявленным."));
        try
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Options.Set(ResponseLimitHandler.LimitOption, update.PackageSize);
                // ResponseHeadersRead streams the body into the file instead of buffering the
                // whole package in memory.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var output = new FileStream(packagePath + ".part", FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // Progress is capped at 1. With a declared size of 1000, 500 bytes copied reports
                // 0.5, and 1001 bytes reports 1.0 and then throws.
                await StallAwareCopy.CopyAsync(input, output, cancellationToken, StallTimeout, copied =>
                {
                    progress?.Report((double)Math.Min(copied, update.PackageSize) / update.PackageSize);
                    if (copied > update.PackageSize)
                    {
                        throw mismatch;
                    }
                }).ConfigureAwait(false);
            }

            // A download that ends short of the declared size is caught here.
            if (new FileInfo(packagePath + ".part").Length != update.PackageSize)
            {
                throw mismatch;
            }

            // The final name exists only for a download of exactly the declared size; the
            // verifier's result then decides.
            File.Move(packagePath + ".part", packagePath);
            var verified = await packageVerifier.VerifyAsync(packagePath, update, cancellationToken).ConfigureAwait(false);
            if (!verified.IsValid)
            {
                throw new InvalidDataException(verified.Message);
            }
        }
        catch
        {
            // Nothing unverified stays staged for the updater to pick up.
            DeleteQuietly(stagingDirectory);
            // Any exception, cancellation included, deletes the staging folder and is then
            // rethrown unchanged.
            throw;
        }

        progress?.Report(1);
        return new LauncherUpdatePackage(update, packagePath, stagingDirectory, true, true,
            Loc.T("Пакет обновления проверен и подготовлен: лаунчер установит его после перезапуска."));
    }

    /// <summary>
    /// The signed statement is rebuilt from the info's fields. Changing any of them after
    /// CheckAsync makes verification fail, and only RS256 is accepted.
    /// </summary>
    private bool SignedByTrustedKey(LauncherUpdateInfo update)
    {
        if (update.Signature is null || update.SignatureKeyId is null || update.Sha256 is null
            || !string.Equals(update.SignatureAlgorithm, "RS256", StringComparison.Ordinal))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(update.Signature);
        }
        catch (FormatException)
        {
            // Malformed base64 counts as unsigned rather than throwing.
            return false;
        }

        return UpdateManifestV2.VerifySignature(verification.TrustedPublicKeysPemByKeyId, update.SignatureKeyId, signature,
            UpdateManifestV2.Statement(update.Channel, update.Platform, update.LatestVersion, update.MinimumSupportedVersion,
                update.PackageSize, update.Sha256, update.PublishedAtUtc, update.ExpiresAtUtc));
    }

    private static void EnsureSpace(string folder, long packageSize)
    {
        long free;
        try
        {
            // On Windows a drive is named by its root; elsewhere any path on the file system will do.
            free = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(Path.GetFullPath(folder))! : folder).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If free space cannot be read, the check is skipped and does not block the update.
            return;
        }

        // Room for the package and for what the updater unpacks from it.
        if (free < packageSize * 2)
        {
            // For example, a 150 MB package needs 300 MB free, and the message shows the need in
            // MB with one decimal.
            throw new UpdateSpaceException(Loc.F("Недостаточно места на диске для обновления: нужно {0:0.#} МБ.", packageSize * 2 / 1048576.0));
        }
    }

    /// <summary>
    /// Errors are swallowed so a failed cleanup never replaces the exception being rethrown.
    /// </summary>
    private static void DeleteQuietly(string folder)
    {
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Only HTTPS is allowed, plus plain HTTP to a loopback address.
    /// </summary>
    private static bool IsAllowed(Uri url)
        => url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback);

    /// <summary>
    /// A refusal reports the current version as the latest, marks nothing as available and leaves
    /// the address and hash empty.
    /// </summary>
    private static LauncherUpdateInfo Refused(string currentVersion, string channel, string? error)
        => new(currentVersion, currentVersion, channel, false, string.Empty, string.Empty, DateTimeOffset.UtcNow, string.Empty)
        {
            Platform = UpdateManifestV2.CurrentPlatform,
            CheckError = error,
        };

    /// <summary>
    /// Copies the manifest's fields, including the base64 signature and key id, which
    /// SignedByTrustedKey reads back before a download.
    /// </summary>
    private static LauncherUpdateInfo Describe(UpdateManifestV2 manifest, string currentVersion, bool available, string? error)
        => new(currentVersion, manifest.Version.ToString(), manifest.Channel, available, manifest.PackageUrl.AbsoluteUri,
            manifest.PackageSha256, manifest.PublishedAtUtc, manifest.ReleaseNotes, Convert.ToBase64String(manifest.Signature),
            "RS256", null, manifest.KeyId)
        {
            Platform = manifest.Platform,
            MinimumSupportedVersion = manifest.MinimumSupportedVersion.ToString(),
            PackageSize = manifest.PackageSize,
            ExpiresAtUtc = manifest.ExpiresAtUtc,
            CheckError = error,
        };
}
