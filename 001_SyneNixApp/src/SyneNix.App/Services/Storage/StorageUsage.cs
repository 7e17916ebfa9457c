/*
 * Sums the file sizes under folders for the storage screen and turns byte counts into localized
 * KB, MB or GB text. The list overload drops repeated paths and adds up the single-folder
 * overload, which walks the tree depth-first with an explicit stack and skips folders that fail to
 * list.
 */
using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Storage;

/// <summary>Размер содержимого папок для экрана памяти.</summary>
public static class StorageUsage
{
    /// <summary>Суммарный размер без дублей папок.</summary>
    public static long DirectorySize(IEnumerable<string> directories)
    {
        var size = 0L;
        // Only identical paths that differ in case are merged, so a parent listed with its own
        // child is counted twice.
        foreach (var directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
            size += DirectorySize(directory);
        return size;
    }

    /// <summary>Рекурсивный размер папки; ссылки на каталоги не разворачиваются.</summary>
    public static long DirectorySize(string directory)
    {
        // A missing path counts as 0 rather than throwing.
        if (!Directory.Exists(directory))
            return 0;

        var size = 0L;
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(directory));
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // If listing fails partway through a folder, the sizes already added from it are kept
            // and the walk moves on.
            try
            {
                foreach (var entry in current.EnumerateFileSystemInfos())
                {
                    // Links are skipped whether they point to files or folders, so link cycles
                    // cannot loop the walk.
                    if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        continue;

                    if (entry is FileInfo file)
                        size += file.Length;
                    else if (entry is DirectoryInfo directoryInfo)
                        stack.Push(directoryInfo);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Список показывает размер доступного содержимого; меняющиеся файлы
                // и недоступные подкаталоги не ломают весь экран.
            }
        }

        return size;
    }

    public static string Format(long bytes)
    {
        // For example, 1,610,612,736 bytes gives 1.5 ГБ, and 5,242,880 bytes gives 5 МБ.
        if (bytes >= 1024L * 1024 * 1024)
            return Loc.F("{0:0.0} ГБ", bytes / 1024d / 1024 / 1024);
        if (bytes >= 1024L * 1024)
            return Loc.F("{0:0} МБ", bytes / 1024d / 1024);
        // Negative input is clamped to 0 КБ, and 3072 bytes gives 3 КБ.
        return Loc.F("{0:0} КБ", Math.Max(0L, bytes) / 1024d);
    }
}
