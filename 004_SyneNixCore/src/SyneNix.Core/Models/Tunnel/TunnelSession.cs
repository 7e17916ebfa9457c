/*
 * Immutable snapshot of a tunnel: its id, public host, port and address, UTC expiry, state and an
 * optional error message.
 */
namespace SyneNix.Core.Models.Tunnel;

public sealed record TunnelSession(
    Guid Id,
    string PublicHost,
    int PublicPort,
    string PublicAddress,
    DateTimeOffset ExpiresAtUtc,
    TunnelState State,
    string? ErrorMessage);
