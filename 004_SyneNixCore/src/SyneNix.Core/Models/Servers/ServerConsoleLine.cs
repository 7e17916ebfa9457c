/*
 * Immutable record of one console line with a timestamp, a level string and a message string.
 */
namespace SyneNix.Core.Models.Servers;

public sealed record ServerConsoleLine(
    DateTimeOffset At,
    string Level,
    string Message);
