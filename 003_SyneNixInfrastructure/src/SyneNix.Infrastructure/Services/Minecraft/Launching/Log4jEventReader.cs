/*
 * Converts Log4j's XML console events into ordinary console lines. Push is called once per output
 * line and shares one buffer, _event, across calls. Lines outside an event pass through unchanged.
 * Lines inside an event are held back until the closing tag or the size cap arrives. Format then
 * pulls level, thread, timestamp, message and throwable out of the collected text with the regex
 * helpers.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// Turns Log4j's structured console events into plain console lines. A single XML event can span several
/// output lines, so lines are buffered until the event closes.
/// </summary>
public sealed class Log4jEventReader
{
    /// <summary>
    /// Cap in characters (262,144): an event whose closing tag never arrives is flushed once the
    /// buffer reaches this size, and Format parses whatever it holds, using defaults for missing
    /// parts.
    /// </summary>
    private const int MaxEventLength = 262_144;
    private readonly StringBuilder _event = new();

    public IReadOnlyList<string> Push(string line)
    {
        // Buffering starts only when nothing is pending and the line, after leading whitespace,
        // opens an event.
        if (_event.Length == 0 && !line.TrimStart().StartsWith("<log4j:Event", StringComparison.Ordinal))
        {
            return [line];
        }

        _event.AppendLine(line);
        if (!line.Contains("</log4j:Event>", StringComparison.Ordinal) && _event.Length < MaxEventLength)
        {
            // While the event is still open the caller gets no lines for this input.
            return [];
        }

        var xml = _event.ToString();
        // The buffer is cleared before formatting, so the next Push starts a new event.
        _event.Clear();
        return Format(xml);
    }

    private static IReadOnlyList<string> Format(string xml)
    {
        var level = Attribute(xml, "level") ?? "INFO";
        var thread = Attribute(xml, "thread") ?? "main";
        // A missing or non-numeric timestamp, read as Unix milliseconds, falls back to the current
        // local time.
        var instant = long.TryParse(Attribute(xml, "timestamp"), out var timestamp)
            ? DateTimeOffset.FromUnixTimeMilliseconds(timestamp).ToLocalTime()
            : DateTimeOffset.Now;
        var time = instant.ToString("HH:mm:ss");
        var message = Element(xml, "Message") ?? string.Empty;
        // For level="WARN", thread="Render thread" and message Hi, this gives "[12:03:05] [Render
        // thread/WARN]: Hi".
        var lines = new List<string> { $"[{time}] [{thread}/{level}]: {message}" };
        var throwable = Element(xml, "Throwable");
        if (throwable is { Length: > 0 })
        {
            // Keep the Java stack complete, one console line per trace line.
            lines.AddRange(throwable.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        return lines;
    }

    private static string? Attribute(string xml, string name)
    {
        // The \b stops a longer attribute name ending in the same word from matching. The first
        // match wins, and entities in the value are decoded.
        var match = Regex.Match(xml, @"\b" + name + @"=""([^""]*)""");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    private static string? Element(string xml, string name)
    {
        // Group 1 is CDATA content, which is kept raw. Group 2 is plain text, which is
        // HTML-decoded. The lazy match stops at the first ]]>.
        var match = Regex.Match(xml, @"<log4j:" + name + @">\s*(?:<!\[CDATA\[(.*?)\]\]>|([^<]*))\s*</log4j:" + name + ">",
            RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Success ? match.Groups[1].Value.TrimEnd() : WebUtility.HtmlDecode(match.Groups[2].Value).TrimEnd() : null;
    }
}
