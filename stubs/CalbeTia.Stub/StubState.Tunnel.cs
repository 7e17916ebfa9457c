// Stand-in for FT Tunnel's API (see Program.cs): the tunnel sessions players opened, with their public addresses.
namespace CalbeTia.Stub;

public sealed partial class StubState
{
    public List<TunnelSessionState> TunnelSessions { get; } = [];
}

public sealed class TunnelSessionState(Guid playerId, string localHost, int localPort, string publicHost, int publicPort, DateTimeOffset expiresAt)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid PlayerId { get; } = playerId;
    public string LocalHost { get; } = localHost;
    public int LocalPort { get; } = localPort;
    public string PublicHost { get; } = publicHost;
    public int PublicPort { get; } = publicPort;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public DateTimeOffset? StoppedAt { get; set; }

    /// <summary>Running from creation (the stand-in has no agent to wait for) until stopped or its lifetime ends.</summary>
    public string State(DateTimeOffset now) => StoppedAt is null && now < ExpiresAt ? "running" : "stopped";
}
