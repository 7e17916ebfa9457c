/*
 * Describes a local host and port to expose, with an optional name hint, an optional access token
 * and a requested lifetime.
 */
namespace SyneNix.Core.Models.Tunnel;

public sealed record TunnelRequest(string LocalHost, int LocalPort, string? PublicNameHint, string? AccessToken, TimeSpan RequestedLifetime);
