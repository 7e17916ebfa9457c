using Avalonia.Threading;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Auth;

/// <summary>
/// Shows a small PIN-entry window before the app touches a saved session of an account
/// that has a PIN. While the account is in its failed-attempt pause the window shows the
/// remaining seconds and accepts nothing.
/// </summary>
public sealed class PinUnlockPrompt : IAccountUnlock
{
    private readonly AccountPinService _pins;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Shown both when the account is already locked on entry and when it becomes locked while
    /// typing.
    /// </summary>
    private static string LockedText => Loc.T("PIN введён неверно слишком много раз. Нажмите «Отмена» и войдите с паролем: сохранённый вход этого аккаунта удаляется.");

    public PinUnlockPrompt(AccountPinService pins, IDialogService dialogs)
    {
        _pins = pins;
        _dialogs = dialogs;
    }

    public async Task<UnlockOutcome> UnlockAsync(Guid accountId, string displayName, CancellationToken cancellationToken)
    {
        var state = _pins.GetState(accountId);
        // Accounts with no PIN pass without any window.
        if (!state.IsSet)
            return UnlockOutcome.Unlocked;
        // A prompt still open when the account hits the limit must not verify anything.
        if (state.PasswordRequired)
            return UnlockOutcome.PasswordRequired;

        // Captured by Validate. It stays Cancelled unless a check accepts the PIN or locks the
        // account.
        var outcome = UnlockOutcome.Cancelled;
        var request = new DialogRequest
        {
            Title = Loc.F("PIN-код аккаунта «{0}»", displayName),
            Message = Loc.T("На этом компьютере аккаунт защищён PIN-кодом. Забыли PIN — нажмите «Отмена» и войдите с паролем."),
            InputLabel = Loc.T("PIN-код"),
            InputIsSecret = true,
            InputMaxLength = AccountPinService.MaxLength,
            ConfirmText = Loc.T("Войти"),
            // Runs on every input change: controls the Войти button and shows how long an
            // in-flight pause still lasts.
            Validate = pin =>
            {
                // Once locked, no further input is verified, so the outcome cannot change back.
                if (outcome == UnlockOutcome.PasswordRequired)
                    return LockedText;
                var formatProblem = AccountPinService.Validate(pin);
                if (formatProblem is not null)
                    return formatProblem;
                // Any well-formed input is checked at once, with no press of the confirm button
                // needed; the outcome set here decides the return value.
                switch (_pins.Verify(accountId, pin))
                {
                    case PinCheck.NotSet:
                    case PinCheck.Correct:
                        outcome = UnlockOutcome.Unlocked;
                        return null;
                    case PinCheck.PasswordRequired:
                        outcome = UnlockOutcome.PasswordRequired;
                        return LockedText;
                    case PinCheck.Paused:
                        return Loc.F("Слишком много неверных попыток. Подождите {0} с.", SecondsLeft(accountId));
                    // Wrong PIN. Example: FreeAttempts 5 with 3 failures shows 2 attempts left;
                    // once a pause has started it shows its seconds instead.
                    default:
                        var after = _pins.GetState(accountId);
                        return after.LockedUntilUtc is null
                            ? Loc.F("Неверный PIN. Попыток до паузы: {0}.", AccountPinService.FreeAttempts - after.FailedAttempts)
                            : Loc.F("Неверный PIN. Следующая попытка — через {0} с.", SecondsLeft(accountId));
                }
            }
        };

        // The dialog must be shown on the UI thread, since callers may run elsewhere.
        var result = await Dispatcher.UIThread.InvokeAsync(() => _dialogs.ShowAsync(request, cancellationToken));
        // A lock wins even if the window was closed. Unlocked needs both a confirm and an accepted
        // PIN; everything else is Cancelled.
        return outcome == UnlockOutcome.PasswordRequired ? outcome
            : result.Confirmed && outcome == UnlockOutcome.Unlocked ? UnlockOutcome.Unlocked
            : UnlockOutcome.Cancelled;
    }

    /// <summary>
    /// A proven password clears the failed-attempt count for that account.
    /// </summary>
    public void OnPasswordSignIn(Guid accountId) => _pins.ResetAttempts(accountId);

    /// <summary>
    /// Drops the PIN data along with the deleted saved session.
    /// </summary>
    public void Forget(Guid accountId) => _pins.Remove(accountId);

    private int SecondsLeft(Guid accountId)
    {
        // With no pause set this yields 1. Example: 2.3 s left shows 3; a pause that has just
        // ended still shows 1, never 0.
        var until = _pins.GetState(accountId).LockedUntilUtc ?? DateTimeOffset.UtcNow;
        return Math.Max(1, (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds));
    }
}
