namespace SyneNix.Infrastructure.Services;

using SyneNix.Core.Localization;

/// <summary>
/// Names a filesystem failure to the user, telling access denied, a file locked by another program and a full disk apart from
/// any other write failure, so the player knows what to fix.
/// </summary>
public static class StorageFailure
{
    /// <summary>
    /// These are Win32 error codes, compared with the low 16 bits of an IOException's HResult.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    /// <summary>
    /// Describes <paramref name="exception"/> for the write of <paramref name="what"/>: access denied, a locked file, or a disk that
    /// cannot take the write.
    /// </summary>
    public static string Describe(Exception exception, string what)
    {
        // Access denied is recognised both as UnauthorizedAccessException and as an IOException
        // carrying code 5.
        if (exception is UnauthorizedAccessException || Win32Code(exception) == ErrorAccessDenied)
        {
            return Loc.F("Нет доступа к папке, куда записываются {0}. Закройте программы, которые могут её блокировать (антивирус, проводник), и повторите; если не помогло — запустите лаунчер от имени обычного пользователя без перемещения папки в защищённое место.", what);
        }

        var code = Win32Code(exception);
        if (code is ErrorSharingViolation or ErrorLockViolation)
        {
            return Loc.F("Файлы, куда записываются {0}, заняты другой программой — возможно, ещё открыта игра. Закройте её и повторите.", what);
        }

        if (code is ErrorHandleDiskFull or ErrorDiskFull)
        {
            return Loc.F("На диске недостаточно места, чтобы сохранить {0}. Освободите место на диске и повторите.", what);
        }

        // Every other exception, including non-IO ones, gets this generic write message.
        return Loc.F("Не удалось записать {0} на диск. Проверьте свободное место и доступ к папке игры и повторите.", what);
    }

    /// <summary>
    /// Example: HResult 0x80070070 masks to 0x70 = 112, which means disk full. A non-IOException
    /// yields 0, which matches none of the codes.
    /// </summary>
    private static int Win32Code(Exception exception)
        => exception is System.IO.IOException ? exception.HResult & 0xFFFF : 0;
}
