/*
 * Exposes a nullable current account id and raises AccountChanged, without details, when it
 * changes.
 */
namespace SyneNix.Core.Services.Auth;

public interface ICurrentAccountProvider
{
    Guid? CurrentAccountId { get; }

    event EventHandler? AccountChanged;
}
