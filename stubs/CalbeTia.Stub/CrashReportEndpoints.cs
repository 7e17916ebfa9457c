// Stand-in for the CalbeTia back end's support desk (CrashReportService): crash reports sent from the launcher become tickets.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace CalbeTia.Stub;

public static class CrashReportEndpoints
{
    private const long MaxBodyBytes = 1024 * 1024;
    private const int MaxCommentLength = 500;
    private const int MaxReportsPerWindow = 5;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/player/me/support/crash-reports", Submit);
        app.MapGet("/api/v1/player/me/support/crash-reports", (HttpContext http, StubState state) =>
        {
            if (state.Caller(http.Request) is not { } player)
            {
                return SignInRequired();
            }

            lock (state.Sync)
            {
                return Results.Json(state.CrashTickets
                    .Where(ticket => ticket.PlayerId == player.Id)
                    .Select(ticket => new { ticket.TicketId, ticket.BuildName, ticket.Comment, ticket.HasCrashReport, SizeBytes = Encoding.UTF8.GetByteCount(ticket.Diagnostics), ticket.CreatedAt })
                    .ToList(), StubState.Json);
            }
        });
    }

    private static async Task<IResult> Submit(HttpContext http, StubState state)
    {
        if (state.Caller(http.Request) is not { } player)
        {
            return SignInRequired();
        }

        if (http.Request.ContentLength > MaxBodyBytes)
        {
            return TooLarge();
        }

        http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = MaxBodyBytes;
        CrashReportBody? body;
        try
        {
            body = await http.Request.ReadFromJsonAsync<CrashReportBody>(StubState.Json, http.RequestAborted);
        }
        catch (BadHttpRequestException error) when (error.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return TooLarge();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            body = null;
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Diagnostics) || (body.Comment?.Length ?? 0) > MaxCommentLength)
        {
            return AuthEndpoints.Problem(400, "invalid_request", "Отчёт пуст или комментарий длиннее 500 символов.");
        }

        lock (state.Sync)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (state.CrashTickets.Count(ticket => ticket.PlayerId == player.Id && ticket.CreatedAt > now - Window) >= MaxReportsPerWindow)
            {
                http.Response.Headers.RetryAfter = ((int)Window.TotalSeconds).ToString();
                return AuthEndpoints.Problem(429, "rate_limited", "Слишком много отчётов подряд.");
            }

            CrashTicket created = new(
                "FT-" + (1001 + state.CrashTickets.Count),
                player.Id,
                body.BuildName?.Trim() ?? string.Empty,
                body.Comment?.Trim() ?? string.Empty,
                body.HasCrashReport,
                body.Diagnostics,
                now);
            state.CrashTickets.Add(created);
            return Results.Json(new { created.TicketId, created.CreatedAt }, StubState.Json, statusCode: 201);
        }
    }

    private static IResult SignInRequired() => AuthEndpoints.Problem(401, "unauthorized", "Sign in required.");

    private static IResult TooLarge() => AuthEndpoints.Problem(413, "crash_report_too_large", "Отчёт больше 1 МБ.");

    private sealed record CrashReportBody(string? BuildName, string? Comment, bool HasCrashReport, string? Diagnostics);
}
