/*
 * Lists the update-related states the application can be in at startup.
 */
namespace SyneNix.Core.Services.Updates;

public enum UpdateStartupState
{
    None,
    PendingHealthCheck,
    RollbackOffered
}
