using System.ComponentModel;
using System.Diagnostics;
using SyneNix.Core.Localization;

namespace SyneNix.Platform.Process;

/// <summary>
/// Открывает адреса и папки системным открывателем: <c>xdg-open</c> в Linux, <c>open</c> в macOS,
/// оболочкой (UseShellExecute) в Windows. Процесс открывателя не ждёт.
/// </summary>
public sealed class DefaultProcessHelper : IProcessHelper
{
    /// <inheritdoc />
    public Task OpenUrlAsync(Uri url, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        cancellationToken.ThrowIfCancellationRequested();

        if (!url.IsAbsoluteUri || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(Loc.F("Открываются только ссылки http и https: {0}", url.OriginalString));
        }

        Launch(url.AbsoluteUri);
        return Task.CompletedTask;
    }

    /// <summary>Открывает существующую папку в файловом менеджере. Ошибки не бросает:
    /// <see langword="false"/> — папки нет или системный открыватель не запустился.</summary>
    public static bool OpenFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (!Directory.Exists(fullPath))
        {
            return false;
        }

        try
        {
            Launch(fullPath);
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static void Launch(string target)
    {
        ProcessStartInfo startInfo;
        if (OperatingSystem.IsWindows())
        {
            startInfo = new ProcessStartInfo(target) { UseShellExecute = true };
        }
        else
        {
            // Цель идёт отдельным аргументом, без оболочки: адрес не может стать командой.
            startInfo = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
            {
                UseShellExecute = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false,
            };
            startInfo.ArgumentList.Add(target);
        }

        using var process = System.Diagnostics.Process.Start(startInfo);
    }
}
