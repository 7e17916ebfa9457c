/*
 * An IOException subtype carrying only a message, so IOException handlers also catch it.
 */
namespace SyneNix.Infrastructure.Services.External.LauncherUpdates;

public sealed class UpdateSpaceException : IOException
{
    public UpdateSpaceException(string message) : base(message)
    {
    }
}
