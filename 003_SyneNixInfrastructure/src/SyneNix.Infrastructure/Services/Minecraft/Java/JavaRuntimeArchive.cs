/*
 * Unpacks a Java runtime archive into a folder, choosing the format by the file's first two bytes:
 * "PK" is read as a zip, and anything else is read as a gzip-compressed tar. In both formats each
 * entry's path goes through ArchivePathGuard.GetSafeDestination before any folder or file is
 * created. Directory entries only create folders. File entries create their parent folders first
 * and replace any existing file.
 */
using System.Formats.Tar;
using System.IO.Compression;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Infrastructure.Services.Minecraft.Java;

/// <summary>
/// Unpacks a downloaded Java runtime (a .zip, or a .tar.gz as Linux builds ship) into a folder.
/// Every entry must land inside the folder; links inside the archive are skipped.
/// </summary>
public static class JavaRuntimeArchive
{
    public static async Task ExtractAsync(string archivePath, string directory, CancellationToken cancellationToken)
    {
        // The target folder is created up front, so an archive with no entries still leaves an
        // empty folder behind.
        Directory.CreateDirectory(directory);
        if (IsZip(archivePath))
        {
            using ZipArchive zip = ZipFile.OpenRead(archivePath);
            // Zip directory entries are recognised only by a trailing '/' or '\' in their name.
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Cancellation is checked only between entries, so a single large file is always
                // written in full.
                cancellationToken.ThrowIfCancellationRequested();
                string destination = ArchivePathGuard.GetSafeDestination(directory, entry.FullName);
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                // Zip files often list no entries for their folders, so each file creates its own
                // parent path here.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }

            return;
        }

        await using FileStream file = File.OpenRead(archivePath);
        await using GZipStream gzip = new(file, CompressionMode.Decompress);
        using TarReader tar = new(gzip);
        // With copyData false, an entry's data is read straight from the non-seekable gzip stream
        // and is only valid until the next entry is read. That is why each file is extracted
        // inside the loop.
        while (await tar.GetNextEntryAsync(copyData: false, cancellationToken) is { } entry)
        {
            // Only regular files and directories are written; symbolic links, hard links and every
            // other tar entry type are skipped.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.Directory))
            {
                continue;
            }

            string destination = ArchivePathGuard.GetSafeDestination(directory, entry.Name);
            if (entry.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await entry.ExtractToFileAsync(destination, overwrite: true, cancellationToken);
        }
    }

    /// <summary>
    /// An empty or one-byte file fails this test, so it goes down the tar.gz path.
    /// </summary>
    private static bool IsZip(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return stream.ReadByte() == 'P' && stream.ReadByte() == 'K';
    }
}
