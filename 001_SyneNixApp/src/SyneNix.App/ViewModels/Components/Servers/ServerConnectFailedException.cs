/*
 * Exception for a failed server connection, with the message and an optional RecoveryFolder
 * string.
 */
namespace SyneNix.App.ViewModels.Components.Servers;

public sealed class ServerConnectFailedException(string message, string? recoveryFolder = null) : Exception(message)
{
    public string? RecoveryFolder { get; } = recoveryFolder;
}
