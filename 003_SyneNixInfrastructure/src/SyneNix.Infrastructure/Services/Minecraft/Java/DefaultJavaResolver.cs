/*
 * Finds Java runtimes on the machine and picks one for a given Minecraft version and loader.
 * Discovery gathers candidate java executable paths from JAVA_HOME, PATH, a few fixed install
 * roots and the managed-Java directory into one set, runs each with -version to learn its version,
 * then overlays entries from the managed store. Selection turns the Minecraft version into a
 * minimum Java major through GetRequirement, caps old versions at Java 8, and returns either the
 * closest or the newest matching installation. Both constructor dependencies are optional; without
 * them only system locations are searched and no store entries are added.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Minecraft.Java;

public sealed class DefaultJavaResolver : IJavaResolver
{
    private readonly AppPaths? _paths;
    private readonly IManagedJavaStore? _managedStore;

    public DefaultJavaResolver(AppPaths? paths = null, IManagedJavaStore? managedStore = null)
    {
        _paths = paths;
        _managedStore = managedStore;
    }

    public async Task<IReadOnlyList<JavaInstallation>> FindInstalledJavaAsync(CancellationToken cancellationToken)
    {
        // Case-insensitive, so one executable reached through JAVA_HOME and PATH with different
        // casing is probed only once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddFromEnvironment(candidates, "JAVA_HOME");
        AddFromPath(candidates);
        AddCommonInstallLocations(candidates);
        AddManagedJavaDirectories(candidates, _paths);

        var result = new List<JavaInstallation>();
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Candidates that are missing, fail to start or throw are skipped; the All check keeps
            // out a second entry with the same path.
            if (await TryReadVersionAsync(candidate, cancellationToken) is { } installation &&
                result.All(x => !string.Equals(x.Path, installation.Path, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(installation);
            }
        }

        // A managed runtime replaces any detected entry with the same executable path, so its
        // version, provider and source come from the store and it is marked recommended; store
        // entries whose executable no longer exists are ignored.
        if (_managedStore is not null)
        {
            foreach (var runtime in await _managedStore.ListAsync(cancellationToken))
            {
                if (!File.Exists(runtime.JavaExecutablePath))
                {
                    continue;
                }
                result.RemoveAll(x => string.Equals(x.Path, runtime.JavaExecutablePath, StringComparison.OrdinalIgnoreCase));
                result.Add(new JavaInstallation(
                    runtime.JavaExecutablePath,
                    runtime.Version,
                    runtime.MajorVersion,
                    true,
                    runtime.Provider.ToString(),
                    runtime.SourceName));
            }
        }

        // Newest major first; equal majors are ordered by path so the list comes out in the same
        // order between calls.
        return result.OrderByDescending(x => x.MajorVersion).ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public JavaInstallation? ChooseBestJava(
        string minecraftVersion,
        string loader,
        IReadOnlyList<JavaInstallation> installations,
        bool preferNewest = false,
        int? mojangRequiredMajor = null)
    {
        // Example: 1.20.1 with Forge and installations 8, 17 and 21 gives minimum 17 and no cap,
        // leaving 17 and 21; without preferNewest the smallest gap wins and 17 is returned. For
        // 1.16.5 the cap is 8, so only Java 8 qualifies. Returns null when nothing fits.
        var requirement = GetRequirement(minecraftVersion, loader, mojangRequiredMajor);
        var maximum = MaximumSupportedMajor(minecraftVersion);
        var compatible = installations.Where(x =>
            x.MajorVersion >= requirement.RequiredMajorVersion &&
            (maximum is null || x.MajorVersion <= maximum.Value));
        // The newest Java is taken only for 1.20.5 and later with no loader, vanilla, Fabric or
        // Quilt; otherwise preferNewest is ignored.
        if (preferNewest && IsNewestJavaSafe(minecraftVersion, loader))
        {
            return compatible
                .OrderByDescending(x => x.MajorVersion)
                .ThenByDescending(x => x.IsRecommended)
                .FirstOrDefault();
        }

        // Orders by distance above the minimum; among equal majors a recommended installation
        // comes first.
        return compatible
            .OrderBy(x => x.MajorVersion - requirement.RequiredMajorVersion)
            .ThenByDescending(x => x.IsRecommended)
            .FirstOrDefault();
    }

    /// <summary>
    /// Every 1.16 patch and anything earlier is limited to Java 8; unparsable names parse above
    /// every release and get no cap.
    /// </summary>
    private static int? MaximumSupportedMajor(string minecraftVersion)
        => MinecraftVersionNumber.Parse(minecraftVersion) <= new MinecraftVersionNumber(1, 16, int.MaxValue) ? 8 : null;

    private static bool IsNewestJavaSafe(string minecraftVersion, string loader)
    {
        var version = MinecraftVersionNumber.Parse(minecraftVersion);
        var normalizedLoader = loader.Trim().ToLowerInvariant();
        return version >= new MinecraftVersionNumber(1, 20, 5)
            && normalizedLoader is "" or "vanilla" or "fabric" or "quilt";
    }

    public JavaRequirement GetRequirement(string minecraftVersion, string loader, int? mojangRequiredMajor = null)
    {
        var version = MinecraftVersionNumber.Parse(minecraftVersion);
        // Minimum major by release line: 1.19.2 falls between 1.18.0 and 1.20.5 and needs 17,
        // 1.17.1 needs 16, and anything before 1.17 needs 8.
        var required = version >= new MinecraftVersionNumber(26, 0, 0) ? 25 :
            version >= new MinecraftVersionNumber(1, 20, 5) ? 21 :
            version >= new MinecraftVersionNumber(1, 18, 0) ? 17 :
            version >= new MinecraftVersionNumber(1, 17, 0) ? 16 : 8;

        // The loader test is a substring match, so any loader name containing forge takes this
        // branch.
        if (loader.Contains("forge", StringComparison.OrdinalIgnoreCase) && version >= new MinecraftVersionNumber(1, 20, 0))
        {
            required = Math.Max(required, version >= new MinecraftVersionNumber(1, 20, 5) ? 21 : 17);
        }
        // A positive declared major can only raise the minimum; null, zero or negative values are
        // ignored. Example: 1.20.1 with 21 declared yields 21.
        if (mojangRequiredMajor is > 0)
        {
            required = Math.Max(required, mojangRequiredMajor.Value);
        }

        return new JavaRequirement(minecraftVersion, loader, required, Loc.F("Minecraft {0} / {1}: минимальная Java {2}.", minecraftVersion, loader, required));
    }

    private static void AddFromEnvironment(HashSet<string> candidates, string variable)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The path is added without checking that it exists; TryReadVersionAsync drops missing
        // files later.
        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "java.exe" : "java";
        candidates.Add(Path.Combine(value, "bin", exe));
    }

    private static void AddFromPath(HashSet<string> candidates)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "java.exe" : "java";
        // Empty and whitespace-padded PATH entries are dropped, and only directories that actually
        // contain the executable contribute.
        foreach (var part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = Path.Combine(part, exe);
            if (File.Exists(candidate))
            {
                candidates.Add(candidate);
            }
        }
    }

    private static void AddCommonInstallLocations(HashSet<string> candidates)
    {
        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "java.exe" : "java";
        var roots = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[]
            {
                @"C:\Program Files\Java",
                @"C:\Program Files\Eclipse Adoptium",
                @"C:\Program Files\Zulu"
            }
            : new[]
            {
                "/usr/lib/jvm",
                "/opt/java",
                "/opt/jdk"
            };

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Only immediate subdirectories are checked, so a runtime is found only at root, one
            // folder, bin, executable.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                var candidate = Path.Combine(dir, "bin", exe);
                if (File.Exists(candidate))
                {
                    candidates.Add(candidate);
                }
            }
        }
    }

    private static void AddManagedJavaDirectories(HashSet<string> candidates, AppPaths? paths)
    {
        if (paths is null || !Directory.Exists(paths.ManagedJavaDirectory))
        {
            return;
        }

        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "java.exe" : "java";
        // Searches every level below the managed directory, so any file with the executable's name
        // is taken, not only ones directly under bin.
        foreach (var file in Directory.EnumerateFiles(paths.ManagedJavaDirectory, exe, SearchOption.AllDirectories))
        {
            candidates.Add(file);
        }
    }

    private static async Task<JavaInstallation?> TryReadVersionAsync(string javaPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(javaPath))
        {
            return null;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = javaPath,
                Arguments = "-version",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            // Both streams are read before waiting for exit so neither redirected pipe can fill
            // and stall the child; java -version prints its banner to stderr, which is why stderr
            // leads the combined text.
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            var output = await stderrTask + await stdoutTask;
            var version = ExtractVersion(output);
            var major = ExtractMajor(version);
            // Only majors 17 and 21 are flagged recommended for detected runtimes.
            return new JavaInstallation(
                Path: javaPath,
                Version: version,
                MajorVersion: major,
                IsRecommended: major is 17 or 21,
                Provider: "System",
                Source: "Detected");
        }
        catch
        {
            // Any failure to start or read, including cancellation during the probe, makes the
            // candidate count as not Java instead of throwing.
            return null;
        }
    }

    private static string ExtractVersion(string output)
    {
        // Takes the first quoted text after the word version, e.g. openjdk version "17.0.9" gives
        // 17.0.9; without a match the result is unknown.
        var match = Regex.Match(output, "version\\s+\"(?<version>[^\"]+)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["version"].Value : "unknown";
    }

    private static int ExtractMajor(string version)
    {
        // Legacy 1.x numbering keeps the major in the second field: 1.8.0_392 splits into 1, 8 and
        // 0_392 and yields 8; if that field does not parse, 8 is assumed.
        if (version.StartsWith("1.", StringComparison.Ordinal))
        {
            var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 && int.TryParse(parts[1], out var old) ? old : 8;
        }

        // Modern numbering takes the text before the first dot, dash or plus: 21.0.2 gives 21,
        // 22-ea gives 22, and unknown gives 0, which is below every minimum GetRequirement can
        // produce.
        return int.TryParse(version.Split(['.', '-', '+'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var major) ? major : 0;
    }
}
