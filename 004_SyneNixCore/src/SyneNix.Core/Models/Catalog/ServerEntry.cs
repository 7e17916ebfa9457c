/*
 * Immutable catalog record for a server; every parameter after Tags is optional, defaulting to
 * null except IsOnline, which defaults to true.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Catalog;

public sealed record ServerEntry(
    string Id,
    string Name,
    string Address,
    string Version,
    int Online,
    int Slots,
    bool RequiresFtAuth,
    IReadOnlyList<string> Tags,
    string? Description = null,
    string? BannerUrl = null,
    int? PingMilliseconds = null,
    bool IsOnline = true,
    double? Rating = null,
    ServerGame? Game = null);
