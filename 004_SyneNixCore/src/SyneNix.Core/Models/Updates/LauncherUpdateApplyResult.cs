/*
 * Reports whether the update started, the command line and a message.
 */
namespace SyneNix.Core.Models.Updates;

public sealed record LauncherUpdateApplyResult(bool Started, string CommandLine, string Message);
