// Stand-in for the CalbeTia back end's support desk (see Program.cs): the crash reports players sent, one ticket each.
namespace CalbeTia.Stub;

public sealed partial class StubState
{
    /// <summary>Every crash report sent, oldest first.</summary>
    public List<CrashTicket> CrashTickets { get; } = [];
}

public sealed record CrashTicket(
    string TicketId,
    Guid PlayerId,
    string BuildName,
    string Comment,
    bool HasCrashReport,
    string Diagnostics,
    DateTimeOffset CreatedAt);
