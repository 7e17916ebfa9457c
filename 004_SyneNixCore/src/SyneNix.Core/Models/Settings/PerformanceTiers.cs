using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SyneNix.Core.Models.Settings;

/// <summary>What the classifier observed during detection.</summary>
[SuppressMessage("Design", "MA0048:File name must match type name", Justification = "Launcher models keep related records together.")]
public sealed record HardwareSummary(long MemoryBytes, int LogicalProcessors, PerformanceTier Tier)
{
    /// <summary>
    /// Binary gigabytes rounded to one decimal: 16,000,000,000 bytes gives 14.9.
    /// </summary>
    public double MemoryGb => Math.Round(MemoryBytes / 1024d / 1024d / 1024d, 1);
}

public static class PerformanceTiers
{
    public const string Auto = "auto";

    public const string Custom = "custom";

    /// <summary>Reads system RAM and CPU count and applies a classifier.</summary>
    public static HardwareSummary Detect()
    {
        // Under a container or heap hard limit this is that limit, not the physical RAM.
        var memoryInfo = GC.GetGCMemoryInfo();
        return Classify(memoryInfo.TotalAvailableMemoryBytes, Environment.ProcessorCount);
    }

    /// <summary>
    /// Classifier so Auto can place a machine into a tier. Low is the floor (under 7.5 GB
    /// of memory, or four cores or fewer), High requires both 15 GB or more of memory and
    /// more than eight cores, everything else is Medium.
    /// </summary>
    public static HardwareSummary Classify(long memoryBytes, int logicalProcessors)
    {
        // Low is tested first, so 32 GiB with 4 cores is Low. 8 GiB with 8 cores is Medium, and 16
        // GiB with 12 cores is High. Memory is compared in binary gigabytes, so a machine
        // reporting 7.8 GiB is Medium.
        var tier = memoryBytes < 7.5 * 1024 * 1024 * 1024 || logicalProcessors <= 4
            ? PerformanceTier.Low
            : memoryBytes < 15L * 1024 * 1024 * 1024 || logicalProcessors <= 8
                ? PerformanceTier.Medium
                : PerformanceTier.High;

        return new HardwareSummary(memoryBytes, logicalProcessors, tier);
    }

    /// <summary>
    /// Tries to parse one of the wire ids back into a tier. Returns null for "auto" or
    /// "custom" so callers can detect first.
    /// </summary>
    public static PerformanceTier? Parse(string? profile) => profile?.Trim().ToLowerInvariant() switch
    {
        "low" => PerformanceTier.Low,
        "medium" => PerformanceTier.Medium,
        "high" => PerformanceTier.High,
        _ => null
    };

    /// <summary>
    /// Explicit tiers resolve to themselves, anything else resolves to the hardware
    /// classification.
    /// </summary>
    public static PerformanceTier Effective(string? profile, HardwareSummary? hardware = null)
    {
        // Detect runs only when no summary is passed and the profile is not low, medium or high.
        // "auto", "custom", null and unknown ids all fall back to the hardware tier.
        return Parse(profile) ?? (hardware ?? Detect()).Tier;
    }

    /// <summary>The wire id stored in settings for a tier.</summary>
    public static string ToId(PerformanceTier tier) => tier switch
    {
        PerformanceTier.Low => "low",
        PerformanceTier.High => "high",
        _ => "medium"
    };

    /// <summary>
    /// Per-tier knobs applied to the launcher's own state. Returns a settings copy with the
    /// tier defaults overlaid.
    /// </summary>
    public static LauncherSettings Apply(LauncherSettings settings, PerformanceTier tier)
    {
        // Only the listed properties change, and all others keep the caller's values. Low turns
        // only an "image" background into "none", and High and Medium leave BackgroundMode alone.
        // Matches compares against this result, so adding a property here also changes which
        // settings count as a tier.
        return tier switch
        {
            PerformanceTier.Low => settings with
            {
                EnableAnimations = false,
                EnableServerEffects = false,
                EnableFriendPresence = false,
                EnableSocialNotifications = true,
                BackgroundMode = settings.BackgroundMode == "image" ? "none" : settings.BackgroundMode,
                CatalogPageSize = 12,
                MaxDownloadThreads = 4,
                ImageCacheLimitMb = 256,
                ImageQuality = "off",
                CheckClientModsOnCreate = false
            },
            PerformanceTier.High => settings with
            {
                EnableAnimations = true,
                EnableServerEffects = true,
                EnableFriendPresence = true,
                EnableSocialNotifications = true,
                CatalogPageSize = 48,
                MaxDownloadThreads = 12,
                ImageCacheLimitMb = 1024,
                ImageQuality = "full",
                CheckClientModsOnCreate = true
            },
            _ => settings with
            {
                EnableAnimations = true,
                EnableServerEffects = true,
                EnableFriendPresence = true,
                EnableSocialNotifications = true,
                CatalogPageSize = 24,
                MaxDownloadThreads = 8,
                ImageCacheLimitMb = 512,
                ImageQuality = "reduced",
                CheckClientModsOnCreate = true
            }
        };
    }

    /// <summary>
    /// Recommended JVM max-memory cap for the given detected RAM. Picks half of total
    /// system memory rounded down to 256 MB and clamped to 1024 MB minimum and the launcher
    /// maximum. With 4 GB the legacy 2 GB cap is preserved.
    /// </summary>
    public static int RecommendedMaxMemoryMb(long memoryBytes)
    {
        // Integer steps. 8 GiB gives 8192 / 2 = 4096. 7.8 GiB gives 7987 / 2 = 3993, which rounds
        // down to 3840. 4 GiB gives 2048. 16 GiB gives 8192, which the clamp cuts to 6144.
        var raw = memoryBytes / 1024 / 1024 / 2 / 256 * 256;
        // Below 2 GiB the 1024 floor is more than half the memory: 1.5 GiB gives 1024. The clamp
        // also bounds the value before the cast to int.
        return (int)Math.Clamp(raw, 1024, ShippedMaxMemoryMb);
    }

    /// <summary>
    /// Trims the JVM caps when the detected hardware is below the 2 + 6 GB shipping defaults.
    /// Hardware large enough, or caps the user already changed, keep their existing values.
    /// </summary>
    public static LauncherSettings FitMemory(LauncherSettings settings, long memoryBytes)
    {
        // Non-positive memory means nothing was detected. Caps that differ from either shipped
        // default are kept as they are.
        if (memoryBytes <= 0 || settings.MinMemoryMb != ShippedMinMemoryMb || settings.MaxMemoryMb != ShippedMaxMemoryMb)
        {
            return settings;
        }

        var max = RecommendedMaxMemoryMb(memoryBytes);
        // This only ever lowers the caps. From 12 GiB up the recommendation is 6144, and the
        // settings come back unchanged.
        if (max < ShippedMaxMemoryMb)
        {
            // Min is half of max, capped at 2048: max 3840 gives 1920, and max 2048 gives 1024.
            return settings with { MaxMemoryMb = max, MinMemoryMb = Math.Min(ShippedMinMemoryMb, Math.Max(512, max / 2)) };
        }

        return settings;
    }

    /// <summary>True when settings still match the explicit tier shape (used to label "Custom").</summary>
    public static bool Matches(LauncherSettings settings, PerformanceTier tier) =>
        Apply(settings, tier) == settings;

    /// <summary>
    /// The Auto and Custom values plus the three ids ToId produces. Parse maps only those three
    /// back to a tier.
    /// </summary>
    public static readonly IReadOnlyList<string> ProfileIds = new[] { "auto", "low", "medium", "high", "custom" };

    /// <summary>Shipping default minimum JVM memory in megabytes.</summary>
    public const int ShippedMinMemoryMb = 2048;

    /// <summary>Shipping default maximum JVM memory in megabytes.</summary>
    public const int ShippedMaxMemoryMb = 6144;
}
