/*
 * Provides a fixed catalog of optimization mods, deserialized once from a JSON resource embedded
 * in this assembly, plus a view grouped by role. Loading happens on first access to Mods or Roles;
 * a missing or empty resource throws, and Lazy caches that exception for later accesses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;

namespace SyneNix.Core.Models.Mods;

public sealed record OptimizationMod(
    string ProjectId,
    string Slug,
    string Name,
    string Role,
    IReadOnlyList<string> Loaders,
    IReadOnlyList<string> ConflictsWith,
    string License,
    bool SelectedByDefault = true)
{
    /// <summary>
    /// Only the argument is trimmed and case is ignored, so " Fabric " matches an entry "fabric".
    /// </summary>
    public bool Supports(string loader) => Loaders.Contains(loader.Trim(), StringComparer.OrdinalIgnoreCase);
}

public static class OptimizationSet
{
    private const string ResourceName = "SyneNix.Core.Models.Mods.optimization-mods.json";
    private sealed record SetFile(int Version, IReadOnlyList<OptimizationMod> Mods);

    private static readonly Lazy<IReadOnlyList<OptimizationMod>> All = new(Load);

    public static IReadOnlyList<OptimizationMod> Mods => All.Value;

    /// <summary>
    /// Recomputed on each access; groups keep first-appearance order, and roles differing only by
    /// case form separate groups.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<OptimizationMod>> Roles =>
        Mods.GroupBy(mod => mod.Role, StringComparer.Ordinal)
            .Select(role => role.ToArray())
            .ToArray();

    private static IReadOnlyList<OptimizationMod> Load()
    {
        using var resource = typeof(OptimizationSet).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"{ResourceName} is not embedded.");
        var parsed = JsonSerializer.Deserialize<SetFile>(resource, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        return parsed?.Mods ?? throw new InvalidOperationException($"{ResourceName} is empty.");
    }
}
