// Stand-in for FT Tunnel's API (FtTunnelService): sessions that give a player's local server a public address.
using System.Text.RegularExpressions;

namespace CalbeTia.Stub;

public static partial class TunnelEndpoints
{
    private const string PublicHost = "tunnel.stand-in.invalid";
    private const int FirstPublicPort = 30000;
    private const int SessionLimit = 5;

    public static void Map(WebApplication app)
    {
        RouteGroupBuilder sessions = app.MapGroup("/tunnel/api/v1/sessions").AddEndpointFilter(async (context, next) =>
        {
            HttpContext http = context.HttpContext;
            if (http.RequestServices.GetRequiredService<StubState>().Caller(http.Request) is not { } player)
            {
                return AuthEndpoints.Problem(401, "unauthorized", "Sign in required.");
            }

            http.Items[nameof(Player)] = player;
            return await next(context);
        });

        sessions.MapPost("", Create);
        sessions.MapGet("/{id:guid}", Get);
        sessions.MapDelete("/{id:guid}", Stop);
    }

    private static Player Me(HttpContext http) => (Player)http.Items[nameof(Player)]!;

    private static IResult NotFound() => AuthEndpoints.Problem(404, "tunnel_session_not_found", "You have no tunnel session with that id.");

    /// <summary>Opens a session on the first free public port; a valid name hint becomes the public host's first label.</summary>
    private static IResult Create(HttpContext http, StubState state, CreateBody body)
    {
        Guid me = Me(http).Id;
        string hint = body.PublicNameHint?.Trim().ToLowerInvariant() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(body.LocalHost) || body.LocalPort is < 1 or > 65535 || body.LifetimeSeconds is < 60 or > 86400)
        {
            return AuthEndpoints.Problem(400, "invalid_tunnel_request", "A tunnel needs a local host, a port from 1 to 65535 and a lifetime of 1 minute to 1 day.");
        }

        lock (state.Sync)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            List<TunnelSessionState> open = state.TunnelSessions.Where(session => session.State(now) == "running").ToList();
            if (open.Count(session => session.PlayerId == me) >= SessionLimit)
            {
                return AuthEndpoints.Problem(409, "tunnel_limit_reached", $"At most {SessionLimit} tunnels at a time.");
            }

            int port = Enumerable.Range(FirstPublicPort, 10000).First(candidate => open.All(session => session.PublicPort != candidate));
            TunnelSessionState created = new(
                me,
                body.LocalHost.Trim(),
                body.LocalPort,
                Label().IsMatch(hint) ? hint + "." + PublicHost : PublicHost,
                port,
                now.AddSeconds(body.LifetimeSeconds));
            state.TunnelSessions.Add(created);
            return Results.Json(SessionJson(created, now), StubState.Json, statusCode: 201);
        }
    }

    private static IResult Get(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return state.TunnelSessions.FirstOrDefault(session => session.Id == id && session.PlayerId == me) is { } session
                ? Results.Json(SessionJson(session, DateTimeOffset.UtcNow), StubState.Json)
                : NotFound();
        }
    }

    private static IResult Stop(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (state.TunnelSessions.FirstOrDefault(session => session.Id == id && session.PlayerId == me) is not { } session)
            {
                return NotFound();
            }

            session.StoppedAt ??= DateTimeOffset.UtcNow;
            return Results.NoContent();
        }
    }

    private static object SessionJson(TunnelSessionState session, DateTimeOffset now) => new
    {
        session.Id,
        session.PublicHost,
        session.PublicPort,
        publicAddress = session.PublicHost + ":" + session.PublicPort,
        session.ExpiresAt,
        state = session.State(now),
        errorMessage = (string?)null,
    };

    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,30}[a-z0-9])?$")]
    private static partial Regex Label();

    private sealed record CreateBody(string? LocalHost, int LocalPort, string? PublicNameHint, long LifetimeSeconds);
}
