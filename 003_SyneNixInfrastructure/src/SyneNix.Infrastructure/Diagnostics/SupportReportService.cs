/*
 * Writes a ZIP support archive with a system summary and the settings file. It adds the newest
 * launcher logs and crash reports, plus the newest game crash reports and latest.log files across
 * instance folders, each capped at fixed counts. Every file passes through AddFileAsync, which
 * reads at most the last 2 MiB and redacts the text before AddTextAsync writes the entry.
 * CreateAsync drives the steps in a fixed order inside one archive and returns the ZIP's path.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using SyneNix.Core;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Diagnostics;

/// <summary>Builds the redacted crash/support archive. Nothing leaves this computer.</summary>
public sealed class SupportReportService : ISupportReportService
{
    /// <summary>
    /// Supplies the settings file, logs directory and instances directory that CreateAsync reads
    /// from.
    /// </summary>
    private AppPaths paths;
    /// <summary>
    /// When null, CreateAsync falls back to the user's Downloads folder.
    /// </summary>
    private string? outputDirectory;
    private const int MaxLogFiles = 5, MaxCrashReports = 5, MaxGameCrashReports = 3, MaxGameLogs = 2;
    /// <summary>
    /// 2 × 1,048,576 = 2,097,152 bytes; a 5 MB log contributes only its final 2,097,152 bytes.
    /// </summary>
    private const long MaxBytesPerFile = 2 * 1048576;

    public SupportReportService(AppPaths paths, string? outputDirectory = null)
    {
        this.paths = paths;
        this.outputDirectory = outputDirectory;
    }

    /// <summary>
    /// Built from the same constants that CreateAsync uses, so the text the user sees matches the
    /// archive's limits.
    /// </summary>
    public string ContentsDescription => Loc.T("В отчёт войдут: версия лаунчера, сведения о системе (Windows, .NET, процессор, память), ")
        + Loc.F("последние {0} журналов лаунчера, последние {1} отчётов о сбоях и файл настроек. ", MaxLogFiles, MaxCrashReports)
        + Loc.F("Из сборок: последние {0} отчёта о сбое игры и журналы {1} последних запусков. ", MaxGameCrashReports, MaxGameLogs)
        + Loc.T("Токены, ключи, пароли, адреса email и имя пользователя Windows удаляются; сохранённые входы и хранилище секретов не включаются. ")
        + Loc.T("Файл сохраняется только на этом компьютере — отправьте его в поддержку сами, если захотите.");

    public async Task<string> CreateAsync(CancellationToken cancellationToken)
    {
        // Directory.CreateDirectory does nothing if the folder already exists.
        var directory = this.outputDirectory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"CalbeTia-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        // CreateNew throws IOException if a file with this timestamped name already exists, for
        // example from two reports within one second.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The archive is disposed before the method returns, so the central directory is written
        // while the outer file stream is still open.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            await AddTextAsync(zip, "summary.txt", Summary(), cancellationToken);
            if (File.Exists(this.paths.SettingsFile))
                await AddFileAsync(zip, "settings.json", this.paths.SettingsFile, cancellationToken);
            foreach (var logFile in Newest(this.paths.LogsDirectory, "*.log", MaxLogFiles))
                await AddFileAsync(zip, "logs/" + Path.GetFileName(logFile), logFile, cancellationToken);
            foreach (var crashFile in Newest(Path.Combine(this.paths.LogsDirectory, "crashes"), "*.json", MaxCrashReports))
                await AddFileAsync(zip, "crashes/" + Path.GetFileName(crashFile), crashFile, cancellationToken);
            // Materialized once so both game-file passes below reuse the same instance list.
            var instances = this.Instances().ToArray();
            foreach (var (instance, diagnostic) in NewestAcross(instances, "crash-reports", "crash-*.txt", MaxGameCrashReports))
                await AddFileAsync(zip, "game/" + EntryName(instance) + "/crash-reports/" + Path.GetFileName(diagnostic), diagnostic, cancellationToken);
            foreach (var (instance, log) in NewestAcross(instances, "logs", "latest.log", MaxGameLogs))
                await AddFileAsync(zip, "game/" + EntryName(instance) + "/latest.log", log, cancellationToken);
        }
        return path;
    }

    /// <summary>
    /// A missing directory yields no files rather than throwing; otherwise the newest count files
    /// are taken by last write time.
    /// </summary>
    private static IEnumerable<string> Newest(string directory, string pattern, int count)
        => Directory.Exists(directory) ? Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(count) : Array.Empty<string>();

    private IEnumerable<DirectoryInfo> Instances()
    {
        var root = new DirectoryInfo(this.paths.InstancesDirectory);
        if (!root.Exists) return Array.Empty<DirectoryInfo>();
        // Reparse points such as junctions and symbolic links are skipped, so no linked directory
        // is followed. ToArray keeps enumeration errors inside the try, and such errors yield an
        // empty list.
        try { return root.EnumerateDirectories().Where(directory =>
            !directory.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<DirectoryInfo>(); }
    }

    /// <summary>
    /// Takes up to count files per instance, then the count newest overall; for 4 instances with 3
    /// crash files each, 12 candidates reduce to the 3 newest.
    /// </summary>
    private static IEnumerable<(DirectoryInfo Instance, string File)> NewestAcross(
        IEnumerable<DirectoryInfo> instances, string folder, string pattern, int count)
        => instances.SelectMany(instance => Newest(Path.Combine(instance.FullName, folder), pattern, count)
            .Where(file => !File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint))
            .Select(file => (instance, file))).OrderByDescending(entry => File.GetLastWriteTimeUtc(entry.file)).Take(count);

    /// <summary>Sanitizes the on-disk identifier before it becomes an archive segment.</summary>
    private static string EntryName(DirectoryInfo instance)
    {
        // The directory name is already the identifier on disk, but it is still
        // treated as untrusted: identity or path text must never escape the ZIP.
        var clean = new string(SupportRedactor.Redact(instance.Name).Select(
            c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()).Trim('.');
        // Examples: "my pack!" becomes "my_pack_", "..." trims to empty and becomes "instance",
        // and longer names are cut to 64 characters.
        return clean.Length == 0 ? "instance" : clean[..Math.Min(clean.Length, 64)];
    }

    /// <summary>
    /// Memory is integer megabytes; for example, 17,179,869,184 bytes / 1,048,576 gives 16384 MB.
    /// </summary>
    private static string Summary() => string.Join(Environment.NewLine,
        "FT Launcher " + LauncherVersion.Current,
        $"Created: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}",
        $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
        ".NET: " + RuntimeInformation.FrameworkDescription,
        $"Processors: {Environment.ProcessorCount}",
        $"Memory available to the process: {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576} MB");

    /// <summary>
    /// Sharing ReadWrite and Delete lets logs still held open by the launcher or game be read.
    /// </summary>
    private static async Task AddFileAsync(ZipArchive zip, string entryName, string path, CancellationToken cancellationToken)
    {
        string text;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Seeking back from the end keeps the newest part of an oversized log.
            if (stream.Length > MaxBytesPerFile) stream.Seek(-MaxBytesPerFile, SeekOrigin.End);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            text = await reader.ReadToEndAsync(cancellationToken);
        }
        catch (IOException ex) { text = "(could not read: " + ex.GetType().Name + ")"; }
        // Redaction runs on the file text and on the placeholder alike, so nothing reaches the
        // archive unredacted.
        await AddTextAsync(zip, entryName, SupportRedactor.Redact(text), cancellationToken);
    }

    private static async Task AddTextAsync(ZipArchive zip, string entryName, string text, CancellationToken cancellationToken)
    {
        // Each entry is written once through its own writer; disposing the writer closes the entry
        // stream before the next entry is created.
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // UTF8Encoding(false) writes UTF-8 without a byte order mark.
        await using var writer = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
        await writer.WriteAsync(text.AsMemory(), cancellationToken);
    }
}
