using System.Buffers.Binary;
using System.IO.Compression;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Core.Localization;

namespace SyneNix.Infrastructure.Security.Archives;

// Ceilings for archives the player downloaded or opened from disk.
public sealed record ModpackImportLimits
{
    /// <summary>
    /// Defaults: a 2 GiB archive, 1 GiB per entry, 4 GiB unpacked in total and 8 MiB of metadata.
    /// The ratio test applies only to entries above 10 MiB.
    /// </summary>
    public long MaxArchiveBytes { get; init; } = 2048L * 1024 * 1024;
    public int MaxEntries { get; init; } = 20000;
    public int MaxPathLength { get; init; } = 240;
    public int MaxPathDepth { get; init; } = 24;
    public long MaxEntryBytes { get; init; } = 1024L * 1024 * 1024;
    public long MaxTotalBytes { get; init; } = 4096L * 1024 * 1024;
    public int MaxCompressionRatio { get; init; } = 100;
    public long RatioCheckMinBytes { get; init; } = 10L * 1024 * 1024;
    public int MaxMetadataBytes { get; init; } = 8 * 1024 * 1024;
    public int MaxPackFiles { get; init; } = 10000;
    public long MaxPackFileBytes { get; init; } = 1024L * 1024 * 1024;

    public static ModpackImportLimits Default { get; } = new();
}

// Distinct from a generic failure so the caller can tell the player the pack
// was refused as unsafe rather than merely broken.
public sealed class ModpackImportRejectedException(string message, string? format = null)
    : Exception(message)
{
    public string? Format { get; } = format;
}

/// <summary>
/// Every refusal is a ModpackImportRejectedException carrying a localised message, so callers need
/// to catch only one type.
/// </summary>
public static class UntrustedModpackArchive
{
    private const int UnixFileTypeMask = 0xF000;
    private const int UnixSymbolicLink = 0xA000;

    // Runs before ZipArchive opens the file: if the container is impossibly
    // large, the stored count is implausible, or the zip bomb lives in the
    // central directory itself, ZipArchive must never be given the chance to
    // spend minutes and allocate gigabytes reading it.
    public static void CheckArchiveFile(Stream stream, ModpackImportLimits limits)
    {
        // The stream must be seekable, since Length and Seek are used. Its position is reset to 0
        // afterwards so ZipArchive reads from the start.
        if (stream.Length > limits.MaxArchiveBytes)
            throw new ModpackImportRejectedException(
                Loc.F("Файл сборки больше {0} МБ.", limits.MaxArchiveBytes / 1048576));
        // 65 557 = the maximum position of the end-of-central-directory record
        // (22) plus the longest comment it may declare (65 535).
        var tail = (int)Math.Min(stream.Length, 65557);
        // 22 bytes is the smallest end-of-central-directory record, so anything shorter cannot be
        // a zip.
        if (tail < 22)
            throw new ModpackImportRejectedException(Loc.T("Файл повреждён или не является zip-архивом."));
        var buffer = new byte[tail];
        stream.Seek(-tail, SeekOrigin.End);
        stream.ReadExactly(buffer);
        stream.Seek(0, SeekOrigin.Begin);
        // The scan runs from the last possible record start towards the front, so the signature
        // nearest the end is taken.
        for (var position = tail - 22; position >= 0; position--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position)) != 0x06054b50u)
                continue;
            // Offset 10 holds the total entry count. 0xFFFF means the real count lives in the
            // Zip64 record, so that case is left to the Entries.Count check in Inspect.
            var entryCount = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(position + 10));
            if (entryCount != 0xFFFF && entryCount > limits.MaxEntries)
                throw new ModpackImportRejectedException(
                    Loc.F("В архиве больше {0} файлов.", limits.MaxEntries));
            return;
        }
        throw new ModpackImportRejectedException(Loc.T("Файл повреждён или не является zip-архивом."));
    }

    // Walks the central directory once, before extraction: a hostile archive
    // must be rejected as a whole, not half-extracted and rejected afterwards.
    public static void Inspect(ZipArchive archive, ModpackImportLimits limits, CancellationToken cancellationToken)
    {
        if (archive.Entries.Count > limits.MaxEntries)
            throw new ModpackImportRejectedException(Loc.F("В архиве больше {0} файлов.", limits.MaxEntries));
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var directories = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isDirectory = entry.FullName.EndsWith('/');
            // A directory entry is not always spelled with its trailing slash:
            // Archive.org's item zips record "hk-left" and "hk-left/name.jar".
            // The ending still selects the file/directory mode above, where no
            // real file name may end with a separator.
            var path = isDirectory ? entry.FullName[..^1] : entry.FullName;
            var problem = ValidatePath(path, limits);
            if (problem != null)
                throw new ModpackImportRejectedException(
                    Loc.F("Недопустимый путь в архиве «{0}»: {1}.", Shorten(entry.FullName), problem));
            // For zips made on Unix, the upper 16 bits of the external attributes carry the file
            // mode. Type 0xA000 marks a symbolic link, which extraction could follow outside the
            // target folder.
            if ((entry.ExternalAttributes >> 16 & UnixFileTypeMask) == UnixSymbolicLink)
                throw new ModpackImportRejectedException(
                    Loc.F("Архив содержит символическую ссылку «{0}».", Shorten(entry.FullName)));
            if (entry.Length > limits.MaxEntryBytes)
                throw new ModpackImportRejectedException(
                    Loc.F("Файл «{0}» в архиве больше {1} МБ.", Shorten(entry.FullName), limits.MaxEntryBytes / 1048576));
            // The declared sizes are attacker-written; a small compressed size
            // is the classic zip-bomb shape. Only worth measuring on files big
            // enough that the ratio can mean anything at all.
            if (entry.Length > limits.RatioCheckMinBytes
                && (entry.CompressedLength == 0
                    || entry.Length / entry.CompressedLength > limits.MaxCompressionRatio))
            {
                // A zero compressed size over the threshold is refused outright. The division is
                // integer: 100 MiB from 1 MiB gives exactly 100 and passes, while 101 MiB from 1
                // MiB is refused.
                throw new ModpackImportRejectedException(
                    Loc.F("Файл «{0}» сжат подозрительно сильно (возможна zip-бомба).", Shorten(entry.FullName)));
            }
            // total is summed from declared sizes, so it limits what is accepted here, not the
            // bytes actually inflated later.
            total += entry.Length;
            if (total > limits.MaxTotalBytes)
                throw new ModpackImportRejectedException(
                    Loc.F("Распакованная сборка больше {0} МБ.", limits.MaxTotalBytes / 1048576));
            // Files and directories are keyed with the same case and Unicode folding, so "Mods/"
            // and "mods/a.jar" meet on one key.
            var key = Key(path);
            if (isDirectory)
                directories.Add(key);
            else if (!files.TryAdd(key, path))
                throw new ModpackImportRejectedException(
                    Loc.F("Файл «{0}» встречается в архиве дважды (с учётом регистра и Unicode).", Shorten(entry.FullName)));
            // A file named down to an ancestor collides later; the extractor
            // must not have to discover that in the middle of the work.
            var separator = key.LastIndexOf('/');
            // Every ancestor is registered: "A/B/C.JAR" adds "A/B" and then "A". ValidatePath has
            // already refused leading and empty segments, so the loop never sees a separator at
            // index 0.
            while (separator > 0)
            {
                directories.Add(key[..separator]);
                separator = key.LastIndexOf('/', separator - 1);
            }
        }
        // This check runs after the loop because the entry that turns a name into a directory may
        // come before or after the file.
        foreach (var (key, original) in files)
        {
            if (directories.Contains(key))
                throw new ModpackImportRejectedException(
                    Loc.F("«{0}» в архиве одновременно файл и папка.", Shorten(original)));
        }
    }

    // Relative, forward-slash paths only (after .NET has translated any
    // backslashes a Windows-made zip carries). Everything Windows refuses in a
    // name is refused here too, so a pack that validates is portable back.
    public static string? ValidatePath(string path, ModpackImportLimits limits)
    {
        // Returns a localised reason for the first problem found, or null when the path is
        // acceptable.
        if (string.IsNullOrEmpty(path))
            return Loc.T("пустой путь");
        if (path.Length > limits.MaxPathLength)
            return Loc.F("длиннее {0} символов", limits.MaxPathLength);
        if (path.Contains('\\'))
            return Loc.T("обратная косая черта");
        if (path.StartsWith('/'))
            return Loc.T("абсолютный путь");
        if (path.Contains(':'))
            return Loc.T("диск или альтернативный поток (двоеточие)");
        // A trailing or doubled slash leaves an empty segment, which the loop below refuses.
        var segments = path.Split('/');
        if (segments.Length > limits.MaxPathDepth)
            return Loc.F("вложенность больше {0}", limits.MaxPathDepth);
        foreach (var segment in segments)
        {
            if (segment.Length == 0)
                return Loc.T("пустой сегмент пути");
            if (segment is "." or "..")
                return Loc.T("переход по «.» или «..»");
            if (!InstanceRootGuard.IsSafeFolderName(segment))
                return Loc.F(
                    "имя «{0}» недопустимо в Windows (зарезервированное, с точкой или пробелом в конце, управляющие символы)",
                    Shorten(segment));
        }
        return null;
    }

    // The same file must not appear twice, including under a different case or
    // Unicode normalization, since Windows treats them as one and the later
    // extraction would silently overwrite the earlier.
    public static string Key(string path)
        => path.Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();

    // Reads a metadata file (mods.json, modpack-meta.json) from the archive
    // without ever materialising an unbounded buffer.
    public static async Task<byte[]> ReadBoundedAsync(
        ZipArchiveEntry entry, int maxBytes, CancellationToken cancellationToken)
    {
        // The declared size is only a first filter. The loop below still enforces the cap on bytes
        // actually read.
        if (entry.Length > maxBytes)
            throw new ModpackImportRejectedException(Loc.F(
                "Описание сборки «{0}» больше {1} МБ.", Shorten(entry.FullName), maxBytes / 1048576));
        await using var stream = entry.Open();
        // The buffer starts at the declared length plus one, at least 4 KiB, never beyond maxBytes
        // + 1. With maxBytes 8 MiB and a declared 100 bytes it starts at 4096 and doubles as
        // needed.
        var buffer = new byte[Math.Min(maxBytes + 1, Math.Max(4096,
            (int)Math.Min(entry.Length + 1, maxBytes + 1)))];
        var read = 0;
        while (true)
        {
            if (read == buffer.Length)
            {
                // A full buffer of maxBytes + 1 bytes means at least one byte past the limit was
                // read.
                if (buffer.Length > maxBytes)
                    throw new ModpackImportRejectedException(Loc.F(
                        "Описание сборки «{0}» больше {1} МБ.", Shorten(entry.FullName), maxBytes / 1048576));
                Array.Resize(ref buffer, Math.Min(maxBytes + 1, buffer.Length * 2));
            }
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken);
            if (count == 0)
                break;
            read += count;
        }
        // This catches a final read that filled the last spare byte just before end of stream.
        if (read > maxBytes)
            throw new ModpackImportRejectedException(Loc.F(
                "Описание сборки «{0}» больше {1} МБ.", Shorten(entry.FullName), maxBytes / 1048576));
        // The copy returns exactly the bytes read, without the spare capacity.
        return buffer.AsSpan(0, read).ToArray();
    }

    public static string Shorten(string value)
    {
        // Names are cut to 80 characters plus "…" only when more remain. Control characters become
        // '?', so archive names cannot break the layout of a message.
        var truncated = new System.Text.StringBuilder(Math.Min(value.Length, 80));
        foreach (var c in value)
        {
            if (truncated.Length >= 80)
            {
                truncated.Append('…');
                break;
            }
            truncated.Append(char.IsControl(c) ? '?' : c);
        }
        return truncated.ToString();
    }
}
