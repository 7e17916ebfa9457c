/*
 * Turns HTTP status codes and exceptions into player-facing text, always built through Loc.T or
 * Loc.F. Describe sorts an exception into a status, offline, timeout or bad-response text.
 * Aggregate exceptions go through their first inner exception, and anything else yields its own
 * message or Generic. ForStatus picks a sentence per status code and adds a reference code only
 * for server errors. WaitText formats the retry delay for 429 and 503.
 */
using System.Text.Json;
using SyneNix.Core.Localization;

namespace SyneNix.Core.Common;

/// <summary>
/// Единая, понятная игроку формулировка технических ошибок. Ни код состояния,
/// адрес, исключение или тело ответа сервера не попадают в интерфейс напрямую.
/// </summary>
public static class UserFacingError
{
    public static string Generic => Loc.T("Не удалось выполнить действие. Повторите; если ошибка повторится, отправьте отчёт из «Настройки → Поддержка».");

    public static string Offline => Loc.T("Нет связи с сервером CalbeTia. Проверьте подключение к интернету и повторите.");

    public static string Timeout => Loc.T("Сервер CalbeTia не ответил вовремя. Повторите через минуту.");

    public static string InvalidResponse => Loc.T("Сервер CalbeTia вернул ответ, который лаунчер не понимает. Повторите позже; если не поможет — обновите лаунчер.");

    public static string ForStatus(int status, string? reference = null, TimeSpan? retryAfter = null)
    {
        // Exact codes must come before the range patterns, or they are never reached. For example
        // 502 falls to >= 500, 400 to >= 400, and any code below 400 gets Generic.
        var text = status switch
        {
            401 => Loc.T("Сессия CalbeTia истекла. Войдите в аккаунт снова."),
            403 => Loc.T("У вашего аккаунта нет доступа к этому действию."),
            404 => Loc.T("Сервер CalbeTia не нашёл запрошенные данные. Обновите страницу; если повторится — проверьте адреса серверов в настройках входа."),
            409 => Loc.T("Данные уже изменились на сервере. Обновите страницу и повторите."),
            429 => Loc.F("Слишком много запросов. Повторите {0}.", WaitText(retryAfter)),
            503 => Loc.F("Сервис CalbeTia временно недоступен. Повторите {0}.", WaitText(retryAfter)),
            >= 500 => Loc.T("На сервере CalbeTia произошла ошибка. Повторите позже."),
            >= 400 => Loc.T("Сервер CalbeTia отклонил запрос. Обновите страницу и повторите."),
            _ => Generic
        };
        // The reference is appended only when status is 500 or higher. For example, 502 with a
        // reference gives the server-error sentence followed by the reference sentence, while a
        // 4xx ignores it.
        return status >= 500 && !string.IsNullOrWhiteSpace(reference)
            ? Loc.F("{0} Код обращения: {1}.", text, reference)
            : text;
    }

    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return exception switch
        {
            HttpRequestException { StatusCode: { } status } => ForStatus((int)status),
            HttpRequestException => Offline,
            TaskCanceledException or TimeoutException => Timeout,
            JsonException or NotSupportedException { InnerException: JsonException } => InvalidResponse,
            AggregateException { InnerExceptions.Count: > 0 } aggregate => Describe(aggregate.InnerExceptions[0]),
            _ => IsWrittenForPlayer(exception.Message) ? exception.Message : Generic
        };
    }

    /// <summary>
    /// Treats a message as player-ready if it holds at least one Cyrillic letter. An English
    /// framework message therefore falls back to Generic.
    /// </summary>
    private static bool IsWrittenForPlayer(string message) =>
        !string.IsNullOrWhiteSpace(message) &&
        message.Any(static ch => ch is >= 'А' and <= 'я' or 'Ё' or 'ё');

    private static string WaitText(TimeSpan? retryAfter)
    {
        if (retryAfter is not { } delay || delay <= TimeSpan.Zero)
        {
            return Loc.T("через минуту");
        }
        // Seconds round up, so 30.2 s gives 31 s. From 60 s on, minutes round up too, so 61 s
        // gives 2 min. A null, zero or negative delay gives the fixed one-minute wording.
        var seconds = (int)Math.Ceiling(delay.TotalSeconds);
        return seconds >= 60
            ? Loc.F("через {0} мин", (int)Math.Ceiling(seconds / 60.0))
            : Loc.F("через {0} с", seconds);
    }
}
