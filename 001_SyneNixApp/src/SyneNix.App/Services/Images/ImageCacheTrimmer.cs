using System.IO;
using System.Linq;

namespace SyneNix.App.Services.Images;

/// <summary>Keeps the block-image cache (~%LocalAppData%\…\image-cache) under a size cap, newest-first.</summary>
public static class ImageCacheTrimmer
{
    /// <summary>Deletes oldest cached images until the directory fits in <paramref name="limitBytes"/>; returns bytes freed.</summary>
    public static long Trim(string directory, long limitBytes)
    {
        // A missing directory means nothing to trim, so zero bytes are reported freed.
        if (!Directory.Exists(directory))
        {
            return 0;
        }
        FileInfo[] files;
        try
        {
            files = new DirectoryInfo(directory).GetFiles("*", SearchOption.AllDirectories);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        // The total includes files that later fail to delete, so a locked file keeps the total
        // high and newer files are removed instead.
        long total = files.Sum(static file => file.Length);
        long freed = 0;
        // Oldest write time first. Stops once the total fits, so a limit of zero or less removes
        // every deletable file.
        foreach (FileInfo file in files.OrderBy(static file => file.LastWriteTimeUtc))
        {
            if (total <= limitBytes)
            {
                break;
            }
            try
            {
                // The length is read before deleting, and the totals change only after Delete
                // succeeds.
                long length = file.Length;
                file.Delete();
                total -= length;
                freed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // In use / locked — skip, trim again next time.
            }
        }
        return freed;
    }
}
