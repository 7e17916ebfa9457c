/*
 * Declares account unlocking by account id, with an outcome enum for each unlock attempt and a
 * PinCheck enum whose values name the possible results of a check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.Auth;

public interface IAccountUnlock
{
    Task<UnlockOutcome> UnlockAsync(Guid accountId, string displayName, CancellationToken cancellationToken);

    void OnPasswordSignIn(Guid accountId);

    void Forget(Guid accountId);
}

public enum UnlockOutcome
{
    Unlocked,
    Cancelled,
    PasswordRequired
}

public enum PinCheck
{
    NotSet,
    Correct,
    Wrong,
    Paused,
    PasswordRequired
}
