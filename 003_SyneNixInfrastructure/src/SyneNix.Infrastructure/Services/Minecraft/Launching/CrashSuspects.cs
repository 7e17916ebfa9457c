using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>One mod the crash report names as most likely involved.</summary>
/// <remarks>
///     Most report formats name a mod id only, and sometimes a file name; <c>FileName</c> is the best guess at which
///     installed file carries it, or <see langword="null"/> when no installed file matches.
/// </remarks>
public sealed record CrashSuspect(string Name, string? FileName);

/// <summary>
///     Pulls the mods a crash report names as suspected culprits out of the newest report <i>of this run</i>.
/// </summary>
/// <remarks>
///     <para>
///         There is no structured format to lean on. A mod's id goes wherever the loader's author put it, in "Suspected
///         Mods" sections, "-- MOD --" headers, mixin errors, "provided by" notes and "Mod File" paths; those
///         candidates are then matched against the instance's jars to find the file each one lives in.
///     </para>
///     <para>
///         Crash reports come first, and <c>logs/latest.log</c> is only the fallback. Both are gated by the start
///         time: the launcher never deletes <c>logs/latest.log</c>, so without this gate a run that simply crashed
///         before Minecraft wrote a fresh report would pin the suspects of the <i>previous</i> game session onto the
///         new one.
///     </para>
/// </remarks>
public static partial class CrashSuspects
{
    /// <summary>
    /// Caps each read at 1 MiB: a crash report keeps its first MiB, and latest.log keeps its last
    /// MiB.
    /// </summary>
    private const int MaxReportBytes = 1024 * 1024;
    private const int MaxSuspects = 3;

    /// <summary>
    /// Returns at most three suspects, in the order Parse found them. It returns empty when there
    /// is no recent report or no candidate in it.
    /// </summary>
    public static IReadOnlyList<CrashSuspect> Find(string instanceDirectory, DateTimeOffset? sinceUtc = null)
    {
        var report = ReadNewestReport(instanceDirectory, sinceUtc);
        if (report is null)
        {
            return [];
        }

        var names = Parse(report);
        if (names.Count == 0)
        {
            return [];
        }

        var jars = ModJars.Read(Path.Combine(instanceDirectory, "mods"));
        var result = new List<CrashSuspect>();
        foreach (var name in names)
        {
            // A jar-name candidate matches by file name, and an id candidate matches a jar's ids.
            // The first matching jar wins.
            var file = jars.FirstOrDefault(jar =>
                    string.Equals(jar.FileName, Path.GetFileName(name), StringComparison.OrdinalIgnoreCase) ||
                    jar.Ids.Contains(name)
                )?.FileName;
            // Two jars shipping the same mod (a leftover of a disabled one) should not be named twice.
            if (result.Any(item => (item.FileName is not null && item.FileName == file) ||
                                   string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
               )
            {
                continue;
            }

            // A jar-name candidate is shown without its extension, e.g. "foo-1.2.jar" becomes
            // "foo-1.2".
            result.Add(
                new(
                    name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                        ? Path.GetFileNameWithoutExtension(name)
                        : name,
                    file
                )
            );
            if (result.Count == MaxSuspects)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// The order of the passes matters, because Find keeps only the first three candidates.
    /// Explicit "Suspected Mods" sections therefore outrank Forge headers, jar paths, mixin and
    /// "provided by" mentions.
    /// </summary>
    public static IReadOnlyList<string> Parse(string report)
    {
        var found = new List<string>();
        foreach (Match section in SuspectedBlock().Matches(report))
        {
            foreach (Match entry in ModInParentheses().Matches(section.Groups[1].Value))
            {
                AddCandidate(entry.Groups[1].Value, ref found);
            }
        }

        foreach (Match entry in ForgeModSection().Matches(report))
        {
            AddCandidate(entry.Groups[1].Value, ref found);
        }

        foreach (Match entry in ModFile().Matches(report))
        {
            // Backslashes are turned into slashes so that Windows paths split too, e.g.
            // "C:\inst\mods\a.jar" becomes "a.jar".
            AddCandidate(Path.GetFileName(entry.Groups[1].Value.Replace('\\', '/').Split('/').Last()), ref found);
        }

        foreach (Match entry in MixinOfMod().Matches(report))
        {
            AddCandidate(entry.Groups[1].Value, ref found);
        }

        foreach (Match entry in ProvidedByMod().Matches(report))
        {
            AddCandidate(entry.Groups[1].Value, ref found);
        }

        return found;
    }

    /// <summary>
    /// Ids in ModJars.Platform are never reported as suspects.
    /// </summary>
    private static readonly IReadOnlySet<string> NotMods = ModJars.Platform;

    private static string? ReadNewestReport(string instanceDirectory, DateTimeOffset? sinceUtc)
    {
        try
        {
            var reports = new DirectoryInfo(Path.Combine(instanceDirectory, "crash-reports"));
            // A crash-reports directory that is a reparse point is not followed. Otherwise the
            // newest report by write time is taken.
            var file =
                reports.Exists && !reports.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    ? reports.EnumerateFiles("crash-*.txt").OrderByDescending(file => file.LastWriteTimeUtc)
                        .FirstOrDefault()
                    : null;
            // A report written more than a minute before the start belongs to an earlier session.
            // For a start at 12:00, 11:59:30 still counts but 11:58 does not.
            if (file is not null && sinceUtc is { } since &&
                file.LastWriteTimeUtc < since.UtcDateTime.AddMinutes(-1)
               )
            {
                file = null;
            }

            if (file is not null)
            {
                return Read(file.FullName, fromEnd: false);
            }

            var log = new FileInfo(Path.Combine(instanceDirectory, "logs", "latest.log"));
            // The log is tailed because the failure sits at its end. It is subject to the same
            // one-minute gate as reports.
            return log.Exists && (sinceUtc is not { } logSince || log.LastWriteTimeUtc >=
                               logSince.UtcDateTime.AddMinutes(-1)) ? Read(log.FullName, fromEnd: true) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Read(string path, bool fromEnd)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete
        );
        var length = (int)Math.Min(stream.Length, MaxReportBytes);
        if (fromEnd)
        {
            stream.Seek(-length, SeekOrigin.End);
        }

        var bytes = new byte[length];
        stream.ReadExactly(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    private static void AddCandidate(string? value, ref List<string> found)
    {
        // Strips surrounding quotes, so "'create'" and "create" count as one candidate. Duplicates
        // are dropped regardless of case.
        value = value?.Trim().Trim('\'', '"');
        if (string.IsNullOrEmpty(value) ||
            NotMods.Contains(value) ||
            found.Contains(value, StringComparer.OrdinalIgnoreCase)
           )
        {
            return;
        }

        found.Add(value);
    }

    [GeneratedRegex(
        @"Suspected Mods?:[ \t]*([^\r\n]*(?:\r?\n[ \t]+[^\r\n]*)*)", RegexOptions.IgnoreCase
    )]
    private static partial Regex SuspectedBlock();

    [GeneratedRegex(@"\(([A-Za-z0-9_\-.]+)\)")]
    private static partial Regex ModInParentheses();

    [GeneratedRegex(@"^-- MOD ([A-Za-z0-9_\-.]+) --", RegexOptions.Multiline)]
    private static partial Regex ForgeModSection();

    [GeneratedRegex(
        @"Mod File:\s*([^\r\n]*[/\\]mods[/\\][^\r\n/\\]+\.jar)", RegexOptions.IgnoreCase
    )]
    private static partial Regex ModFile();

    [GeneratedRegex(
        @"(?:Mixin apply for mod|\] from mod) ([A-Za-z0-9_\-.]+)", RegexOptions.IgnoreCase
    )]
    private static partial Regex MixinOfMod();

    [GeneratedRegex(@"provided by '([A-Za-z0-9_\-.]+)'")]
    private static partial Regex ProvidedByMod();
}
