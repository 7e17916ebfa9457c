/*
 * Installs one Java runtime into a per-provider folder under the requested root, staging
 * everything in a sibling directory first and swapping it into place only after every download has
 * passed its checksum. InstallAsync picks one of two paths: a Mojang manifest, whose listed files
 * are fetched one by one, or a single archive that is verified and then extracted. Both paths
 * share DownloadFileAsync, which enforces HTTPS and a 1 GiB cap, and VerifyHashAsync. After the
 * swap the runtime record is saved to the store, and a failed save rolls the folders back to their
 * earlier state.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Security.Archives;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.Infrastructure.Services.Minecraft.Java;

/// <summary>
/// Downloads, verifies and atomically installs one managed Java runtime.
/// </summary>
public sealed class JavaRuntimeInstallService : IJavaRuntimeInstallService
{
    /// <summary>
    /// Used for every download, so its handler settings (redirects, timeouts) apply to all runtime
    /// files.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Receives the runtime record only after the new folder has been moved into place.
    /// </summary>
    private readonly IManagedJavaStore _store;

    public JavaRuntimeInstallService(HttpClient httpClient, IManagedJavaStore store)
    {
        _http = httpClient;
        _store = store;
    }

    /// <inheritdoc />
    public async Task<ManagedJavaRuntime> InstallAsync(JavaRuntimeInstallRequest request,
        IProgress<JavaRuntimeInstallProgress>? progress, CancellationToken cancellationToken = default)
    {
        var artifact = request.Artifact;
        // RuntimeId becomes a folder name, and the provider's lowercase enum name becomes the
        // parent folder (Mojang gives "mojang"), so both are checked before any path is built.
        if (!InstanceRootGuard.IsSafeFolderName(artifact.RuntimeId) ||
            !Enum.IsDefined(typeof(JavaRuntimeProvider), artifact.Provider))
            throw new InvalidDataException("Unsafe Java runtime identifier.");

        var targetDirectory = Path.Combine(
            request.InstallRootDirectory,
            artifact.Provider.ToString().ToLowerInvariant(),
            artifact.RuntimeId);
        InstanceRootGuard.EnsureNoReparsePoints(targetDirectory);
        // Without ForceReinstall an existing install is refused before any staging folder is
        // created.
        if (Directory.Exists(targetDirectory) && !request.ForceReinstall)
            throw new IOException("This Java runtime is already installed; request an explicit reinstall.");

        // Staging and backup are siblings of the target with separate GUID suffixes, so they sit
        // under the same parent as the target and cannot collide with each other or with an
        // earlier attempt.
        var staging = $"{targetDirectory}.install-{Guid.NewGuid():N}";
        var backup = $"{targetDirectory}.backup-{Guid.NewGuid():N}";
        Directory.CreateDirectory(staging);
        try
        {
            if (artifact.Provider == JavaRuntimeProvider.Mojang)
                await InstallMojangRuntimeAsync(artifact, staging, progress, cancellationToken);
            else
                await InstallArchiveRuntimeAsync(artifact, staging, progress, cancellationToken);
            // Searches the whole staging tree, because archives usually wrap the JDK in their own
            // top-level folder.
            var stagedJava = FindJavaExecutable(staging)
                ?? throw new InvalidOperationException("Java executable not found after installation.");
            await MakeExecutableAsync(stagedJava, cancellationToken);
            // Builds the executable's final path from its location relative to staging, because
            // staging is renamed to targetDirectory below; for example
            // staging/runtime/jdk/bin/java becomes target/runtime/jdk/bin/java.
            var javaExecutable = ArchivePathGuard.GetSafeDestination(targetDirectory,
                Path.GetRelativePath(staging, stagedJava));

            var runtime = new ManagedJavaRuntime(
                artifact.RuntimeId, artifact.Provider, artifact.MajorVersion, artifact.Version,
                artifact.PackageType, artifact.OperatingSystem, artifact.Architecture,
                ResolveJavaHome(javaExecutable), javaExecutable, DateTimeOffset.UtcNow,
                artifact.ChecksumSha256, artifact.SourceName);

            // Cancellation is honoured only up to this point; once the folders start moving, the
            // swap runs to completion or rolls back.
            cancellationToken.ThrowIfCancellationRequested();
            // Re-checked because the downloads may have taken a long time since the first check.
            InstanceRootGuard.EnsureNoReparsePoints(targetDirectory);
            var replaced = Directory.Exists(targetDirectory);
            if (replaced)
                Directory.Move(targetDirectory, backup);
            var installed = false;
            // The swap has two steps: the old install moves to backup, then staging moves to
            // target. If the move or the store save fails, the new folder is removed and the
            // backup is restored before the exception is rethrown.
            try
            {
                Directory.Move(staging, targetDirectory);
                installed = true;
                await _store.SaveAsync(runtime, cancellationToken);
            }
            catch
            {
                if (installed && Directory.Exists(targetDirectory))
                    Directory.Delete(targetDirectory, true);
                if (replaced && Directory.Exists(backup))
                    Directory.Move(backup, targetDirectory);
                throw;
            }
            // The install is already committed here, so a backup that cannot be deleted is left on
            // disk and does not fail the call.
            if (replaced)
            {
                try { Directory.Delete(backup, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            progress?.Report(new JavaRuntimeInstallProgress(
                "complete", 1, 1, Loc.F("Java установлена: {0}", javaExecutable)));
            return runtime;
        }
        finally
        {
            // After a successful move staging no longer exists; this removes it only when a
            // download, verification or extraction failed earlier.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private async Task InstallArchiveRuntimeAsync(JavaRuntimeArtifact artifact, string targetDirectory,
        IProgress<JavaRuntimeInstallProgress>? progress, CancellationToken cancellationToken)
    {
            // The archive is cached inside the staging folder, so it moves into the installed
            // directory together with the extracted runtime.
            var archiveDirectory = Path.Combine(targetDirectory, ".cache");
            Directory.CreateDirectory(archiveDirectory);
            var archivePath = ArchivePathGuard.GetSafeDestination(archiveDirectory, ArchiveName(artifact));
            await DownloadFileAsync(artifact.DownloadUri, archivePath, progress, cancellationToken);
            // Verification runs before extraction, so unverified bytes are never unpacked.
            await VerifyArchiveAsync(artifact, archivePath, cancellationToken);
            var runtimeDirectory = Path.Combine(targetDirectory, "runtime");
            // Clears anything already in runtime so that extraction starts from an empty folder.
            if (Directory.Exists(runtimeDirectory))
                Directory.Delete(runtimeDirectory, true);
            Directory.CreateDirectory(runtimeDirectory);
            progress?.Report(new JavaRuntimeInstallProgress("extract", 0, null,
                Loc.T("Распаковка Java runtime...")));
            await JavaRuntimeArchive.ExtractAsync(archivePath, runtimeDirectory, cancellationToken);
    }

    private async Task InstallMojangRuntimeAsync(JavaRuntimeArtifact artifact, string targetDirectory,
        IProgress<JavaRuntimeInstallProgress>? progress, CancellationToken cancellationToken)
    {
        // The manifest is saved at the staging root, next to the runtime folder, not inside it.
        var manifestPath = ArchivePathGuard.GetSafeDestination(targetDirectory, ArchiveName(artifact));
        if (string.IsNullOrWhiteSpace(artifact.ChecksumSha1))
            throw new InvalidDataException("Mojang runtime manifest has no checksum.");

        await DownloadFileAsync(artifact.DownloadUri, manifestPath, progress, cancellationToken);
        if (!string.IsNullOrWhiteSpace(artifact.ChecksumSha1))
            await VerifyHashAsync(manifestPath, artifact.ChecksumSha1!, SHA1.Create(), "SHA-1", cancellationToken);

        // Only the "files" object of the manifest is used; each property name is a relative path
        // and its value describes that path.
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, cancellationToken));
        if (!document.RootElement.TryGetProperty("files", out var files) ||
            files.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Mojang Java runtime manifest has no files object.");

        var entries = files.EnumerateObject().ToList();
        var completed = 0;
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = entry.Name;
            // Each manifest path is resolved under staging/runtime through the archive path guard,
            // then checked for reparse points before anything is written there.
            var targetPath = ArchivePathGuard.GetSafeDestination(Path.Combine(targetDirectory, "runtime"), relativePath);
            InstanceRootGuard.EnsureNoReparsePoints(targetPath);
            // An entry with no "type" counts as a file; only "directory" (in any letter case)
            // creates a folder without a download.
            if (string.Equals(GetString(entry.Value, "type") ?? "file", "directory", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(targetPath);
                continue;
            }

            // File entries with no raw download object or no absolute URL are skipped. An entry
            // that does have a URL must also carry a SHA-1.
            if (!TryGetObject(entry.Value, "downloads", out var downloads) ||
                !TryGetObject(downloads, "raw", out var raw))
                continue;
            var urlValue = GetString(raw, "url");
            if (string.IsNullOrWhiteSpace(urlValue) ||
                !Uri.TryCreate(urlValue, UriKind.Absolute, out var fileUri))
                continue;
            var sha1 = GetString(raw, "sha1");
            if (string.IsNullOrWhiteSpace(sha1))
                throw new InvalidDataException("Mojang runtime file has no checksum.");

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // The progress count includes directory and skipped entries in its total, so completed
            // can end below entries.Count.
            progress?.Report(new JavaRuntimeInstallProgress("download", completed, entries.Count,
                "Mojang Java: " + relativePath));
            await DownloadFileAsync(fileUri, targetPath, null, cancellationToken);
            if (!string.IsNullOrWhiteSpace(sha1))
                await VerifyHashAsync(targetPath, sha1!, SHA1.Create(), "SHA-1", cancellationToken);
            if (GetBool(entry.Value, "executable"))
                await MakeExecutableAsync(targetPath, cancellationToken);
            completed++;
        }
    }

    private async Task DownloadFileAsync(Uri uri, string filePath, IProgress<JavaRuntimeInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Downloads must use HTTPS with no user:password part in the URI.
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidDataException("Java downloads require HTTPS without user information.");

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent + " (+https://launcher.example)");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // RequestUri reflects the address that answered after any redirects, so a redirect to
        // plain HTTP is rejected after the headers arrive.
        if (response.RequestMessage?.RequestUri is { } requestUri && requestUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Java download redirected to an insecure URL.");
        var total = response.Content.Headers.ContentLength;
        // The lifted comparison is false when Content-Length is missing; in that case only the
        // running count in the callback below enforces the 1 GiB (1,073,741,824 bytes) limit.
        if (total > 1024L * 1024L * 1024L) throw new InvalidDataException("Java download is too large.");
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(filePath);
        await StallAwareCopy.CopyAsync(input, output, cancellationToken, null,
            completed =>
            {
                // Checked on each progress callback, so an over-long body is stopped once it
                // passes 1 GiB, whatever the header claimed.
                if (completed > 1024L * 1024L * 1024L)
                    throw new InvalidDataException("Java download is too large.");
                progress?.Report(new JavaRuntimeInstallProgress("download", completed, total,
                Loc.F("Скачивание {0}", Path.GetFileName(filePath))));
            });
    }

    private static async Task VerifyArchiveAsync(JavaRuntimeArtifact artifact, string archivePath,
        CancellationToken cancellationToken)
    {
        // SHA-256 is preferred; SHA-1 is used only when no SHA-256 is given, and an archive with
        // neither is rejected.
        if (!string.IsNullOrWhiteSpace(artifact.ChecksumSha256))
        {
            await VerifyHashAsync(archivePath, artifact.ChecksumSha256!, SHA256.Create(), "SHA-256", cancellationToken);
            return;
        }
        if (!string.IsNullOrWhiteSpace(artifact.ChecksumSha1))
        {
            await VerifyHashAsync(archivePath, artifact.ChecksumSha1!, SHA1.Create(), "SHA-1", cancellationToken);
            return;
        }
        throw new InvalidDataException("Java archive has no checksum.");
    }

    private static async Task VerifyHashAsync(string filePath, string expected, HashAlgorithm algorithm,
        string name, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        // Takes ownership of the algorithm and disposes it, so each caller passes a fresh
        // instance.
        using var ownedAlgorithm = algorithm;
        var actual = Convert.ToHexString(await ownedAlgorithm.ComputeHashAsync(stream, cancellationToken)).ToLowerInvariant();
        var wanted = expected.Trim();
        // A prefix ending in a colon is stripped, so "sha256:AB12" is compared as "ab12". A colon
        // at index 0 is kept, so ":ab12" does not match.
        var colon = wanted.IndexOf(':');
        if (colon > 0) wanted = wanted[(colon + 1)..];
        if (!string.Equals(actual, wanted.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{name} mismatch for {filePath}: expected {expected}, got {actual}.");
    }

    private static string? FindJavaExecutable(string root)
    {
        var executable = OperatingSystem.IsWindows() ? "java.exe" : "java";
        // Returns the first match that has a "bin" path segment, in whatever order enumeration
        // yields. Null means no candidate exists, which the caller treats as a failed install.
        return Directory.EnumerateFiles(root, executable, SearchOption.AllDirectories)
            .FirstOrDefault(path => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("bin"));
    }

    private static string ResolveJavaHome(string javaExecutable)
    {
        // Takes the parent of the bin folder, so /x/runtime/jdk/bin/java gives /x/runtime/jdk. It
        // falls back to the containing folder, then to the path itself.
        return Directory.GetParent(javaExecutable)?.Parent?.FullName
            ?? Path.GetDirectoryName(javaExecutable)
            ?? javaExecutable;
    }

    private static async Task MakeExecutableAsync(string filePath, CancellationToken cancellationToken)
    {
        // Windows has no execute bit, so no chmod runs there.
        if (OperatingSystem.IsWindows()) return;
        // A missing chmod or a failure to start it is ignored, and the exit code is not checked.
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo("chmod")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("+x");
            startInfo.ArgumentList.Add(filePath);
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is not null) await process.WaitForExitAsync(cancellationToken);
        }
        catch { }
    }

    private static string ArchiveName(JavaRuntimeArtifact artifact)
    {
        // Without an explicit name, the last segment of the download path is used, for example
        // "jdk.tar.gz" from ".../jdk.tar.gz". Either way the name must pass the folder-name check.
        var name = string.IsNullOrWhiteSpace(artifact.ArchiveFileName)
            ? Path.GetFileName(artifact.DownloadUri.LocalPath)
            : artifact.ArchiveFileName;
        if (!InstanceRootGuard.IsSafeFolderName(name))
            throw new InvalidDataException("Unsafe Java archive file name.");
        return name;
    }

    private static bool TryGetObject(JsonElement root, string name, out JsonElement value)
        => TryGetProperty(root, name, out value) && value.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// Matches property names case-insensitively and returns the first match. A non-object root
    /// yields false instead of throwing.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Non-string values return their raw JSON text, so a number 5 gives "5" and a literal true
    /// gives "true".
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => TryGetProperty(root, name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null;

    /// <summary>
    /// Accepts a JSON true or a string that bool.TryParse reads as true, such as "True". A missing
    /// property or any other value gives false.
    /// </summary>
    private static bool GetBool(JsonElement root, string name)
        => TryGetProperty(root, name, out var value)
           && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.String
               && bool.TryParse(value.GetString(), out var parsed) && parsed);
}
