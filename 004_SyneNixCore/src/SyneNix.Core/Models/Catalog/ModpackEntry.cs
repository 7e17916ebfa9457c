/*
 * Immutable catalog record for a modpack; ManifestUrl may be null, and record equality compares
 * RequiredServers by list reference, not contents.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Catalog;

public sealed record ModpackEntry(
    string Id,
    string Name,
    string MinecraftVersion,
    string Loader,
    string? ManifestUrl,
    long SizeBytes,
    IReadOnlyList<string> RequiredServers);
