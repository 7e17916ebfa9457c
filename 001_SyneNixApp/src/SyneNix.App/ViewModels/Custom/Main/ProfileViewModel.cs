/*
 * Backs a profile page with two tabs, appearance and account sessions, together with the player's
 * avatar and a per-account PIN. Account state comes from the account session service. Sessions are
 * listed and revoked through the social service. Avatar and PIN storage go to their own services,
 * and confirmations and PIN entry go through the dialog service. Changing TabIndex re-raises the
 * tab flags and reruns ActivateAsync, which loads what the new tab shows. Services passed as null
 * make the matching operations return early.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Appearance;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Social;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class ProfileViewModel : PageViewModelBase
{
    private readonly IAccountSessionService _accounts;
    private readonly ISocialService _social;
    private readonly PlayerAvatarService _avatars;
    private readonly IDialogService _dialogs;
    private readonly AccountPinService _pins;

    /// <summary>
    /// Values of TabIndex; IsAppearanceTab and IsSessionsTab compare against these two.
    /// </summary>
    public const int AppearanceTab = 0;
    public const int SessionsTab = 1;

    public ObservableCollection<AccountSessionItemViewModel> Sessions { get; } = new();

    [ObservableProperty] public partial string DisplayName { get; private set; } = string.Empty;
    [ObservableProperty] public partial string Initial { get; private set; } = string.Empty;
    /// <summary>
    /// Any value other than these two leaves both tab flags false, and ActivateAsync then falls
    /// through to activating Appearance.
    /// </summary>
    [ObservableProperty] public partial int TabIndex { get; set; } = AppearanceTab;
    [ObservableProperty] public partial bool IsLoadingSessions { get; private set; }
    [ObservableProperty] public partial string? StatusMessage { get; private set; }

    /// <summary>
    /// The two flags are computed from TabIndex and need explicit notification. ActivateAsync is
    /// started without being awaited, so the setter returns before loading finishes.
    /// </summary>
    partial void OnTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsAppearanceTab));
        OnPropertyChanged(nameof(IsSessionsTab));
        ActivateAsync(CancellationToken.None);
    }

    public bool IsAppearanceTab => TabIndex == AppearanceTab;
    public bool IsSessionsTab => TabIndex == SessionsTab;
    /// <summary>
    /// Computed on every read. Changes to Sessions do not raise it, so code that refills or clears
    /// the collection raises it afterwards.
    /// </summary>
    public bool HasOtherSessions => Sessions.Any(session => !session.IsCurrent);

    /// <summary>Загружает то, что показывает открытая вкладка: сеансы или оформление.</summary>
    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Shows whatever the avatar service holds now, then starts loading without waiting. Later
        // results reach the page only through the AvatarChanged handler set up in the constructor.
        if (_avatars != null)
        {
            ApplyAvatar();
            _ = _avatars.EnsureLoadedAsync(cancellationToken);
        }

        // The sessions tab only reloads sessions and returns, so Appearance is not activated here.
        if (TabIndex == SessionsTab)
        {
            await LoadSessionsAsync(cancellationToken);
            return;
        }

        // Appearance is null only when built by the parameterless constructor.
        if (Appearance is not null)
        {
            await Appearance.ActivateAsync(cancellationToken);
        }
    }

    /// <summary>Своя или серая головка — то, что сейчас на экране.</summary>
    [ObservableProperty]
    public partial Bitmap? Avatar { get; private set; }

    /// <summary>Поставлен ли свой снимок.</summary>
    [ObservableProperty]
    public partial bool HasCustomAvatar { get; private set; }

    /// <summary>Сообщение под кнопками: почему картинка не подошла.</summary>
    [ObservableProperty]
    public partial string? AvatarMessage { get; private set; }

    partial void OnAvatarChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasAvatar));
    }

    public bool HasAvatar => Avatar is not null;

    /// <summary>Экран выбирает файл у себя и отдаёт путь этому окну — оттуда он идёт к <see cref="PlayerAvatarService"/>.</summary>
    public event EventHandler? AvatarImageRequested;

    /// <summary>
    /// The view handles this event, lets the user pick a file, and passes the path back through
    /// SetAvatarFromFileAsync.
    /// </summary>
    [RelayCommand]
    private void RequestAvatarImage() => AvatarImageRequested?.Invoke(this, EventArgs.Empty);

    public async Task SetAvatarFromFileAsync(string path)
    {
        if (_avatars is null)
        {
            return;
        }
        // The string returned by the service is shown as is; a null result clears any earlier
        // message.
        AvatarMessage = await _avatars.SetCustomAsync(path, CancellationToken.None);
    }

    [RelayCommand]
    private async Task UseSkinHeadAsync()
    {
        // Avatar is not reapplied here, so the picture changes only when the service raises
        // AvatarChanged.
        AvatarMessage = null;
        if (_avatars is not null)
        {
            await _avatars.ClearCustomAsync(CancellationToken.None);
        }
    }

    private void ApplyAvatar()
    {
        // Without the service the page shows no avatar and HasCustomAvatar is false.
        Avatar = _avatars?.Current;
        HasCustomAvatar = _avatars?.HasCustomAvatar ?? false;
    }

    [RelayCommand]
    private void ShowAppearance()
    {
        TabIndex = AppearanceTab;
    }

    [RelayCommand]
    private void ShowSessions()
    {
        TabIndex = SessionsTab;
    }

    [RelayCommand]
    private async Task LoadSessionsAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
        {
            return;
        }

        // ErrorMessage is cleared before the request. Sessions is cleared only after the fetch
        // succeeds, so a failed load keeps the previous list.
        IsLoadingSessions = true;
        ErrorMessage = null;
        try
        {
            var sessions = await _social.GetSessionsAsync(cancellationToken);
            Sessions.Clear();
            foreach (var session in sessions)
            {
                // Each row gets RevokeAsync as its callback, so a per-row revoke returns to this
                // view model and reloads the list.
                Sessions.Add(new AccountSessionItemViewModel(session, RevokeAsync));
            }
            OnPropertyChanged(nameof(HasOtherSessions));
        }
        catch (SocialException ex)
        {
            // Only SocialException is turned into a message; other exception types pass through to
            // the caller.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the loading flag cannot stay
            // set.
            IsLoadingSessions = false;
        }
    }

    [RelayCommand]
    private async Task RevokeOthersAsync(CancellationToken cancellationToken)
    {
        if (_social is null)
        {
            return;
        }

        // With no dialog service there is no confirmation, and the revocation goes ahead at once.
        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
            Loc.T("Выйти на всех других устройствах?"),
            Loc.T("Лаунчеры на других компьютерах попросят войти заново; этот остаётся в аккаунте. Сделайте это, если подозреваете чужой вход, и смените пароль."),
            Loc.T("Выйти на других устройствах"),
            isDanger: true))
        {
            return;
        }

        try
        {
            await _social.RevokeOtherSessionsAsync(cancellationToken);
            // The status is set before reloading. If the reload fails, the error appears in
            // ErrorMessage and this status stays.
            StatusMessage = Loc.T("Выполнен выход на всех остальных устройствах.");
            await LoadSessionsAsync(cancellationToken);
        }
        catch (SocialException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Row callback with no token of its own, so the request and the reload both use
    /// CancellationToken.None.
    /// </summary>
    private async Task RevokeAsync(AccountSessionItemViewModel session)
    {
        if (_social is null)
        {
            return;
        }

        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
            Loc.F("Завершить сеанс «{0}»?", session.DeviceName),
            Loc.T("На этом устройстве лаунчер попросит войти заново."),
            Loc.T("Завершить сеанс")))
        {
            return;
        }

        try
        {
            await _social.RevokeSessionAsync(session.Id, CancellationToken.None);
            StatusMessage = Loc.F("Сеанс «{0}» завершён.", session.DeviceName);
            await LoadSessionsAsync(CancellationToken.None);
        }
        catch (SocialException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private void ApplyAccount()
    {
        var current = _accounts?.Current;
        DisplayName = current?.DisplayName ?? string.Empty;
        // Takes the first character in upper case, so "anna" gives "A"; an empty or missing name
        // gives "?". The PIN is per account, so its state is refreshed as well.
        Initial = DisplayName.Length > 0 ? DisplayName[..1].ToUpperInvariant() : "?";
        ApplyPin();
    }

    public ProfileViewModel(
        IAccountSessionService accounts,
        AppearanceViewModel appearance,
        ISocialService social,
        PlayerAvatarService? avatars = null,
        IDialogService? dialogs = null,
        AccountPinService? pins = null)
    {
        _pins = pins;
        _dialogs = dialogs;
        _avatars = avatars;
        if (_avatars is not null)
        {
            _avatars.AvatarChanged += (_, _) => ApplyAvatar();
        }
        _accounts = accounts;
        _social = social;
        Appearance = appearance;

        // Posted to the UI thread so bound properties and the collection change there, whichever
        // thread raises the events.
        _accounts.SessionChanged += (_, _) => Dispatcher.UIThread.Post(ApplyAccount);
        // On an account switch the previous account's sessions and status are dropped. Nothing is
        // reloaded until the sessions tab activates or the list is refreshed.
        _accounts.AccountChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            Sessions.Clear();
            StatusMessage = null;
            OnPropertyChanged(nameof(HasOtherSessions));
        });
        ApplyAccount();
    }

    /// <summary>
    /// Every service stays null, so each command returns early and Appearance is null.
    /// </summary>
    public ProfileViewModel()
    {
        DisplayName = "Player";
    }

    // Настройки оформления — часть страницы «Профиль».
    public AppearanceViewModel Appearance { get; }

    // PIN-код этого аккаунта — его спрашивают при запуске и при переключении на аккаунт.
    [ObservableProperty] public partial bool HasPin { get; private set; }
    [ObservableProperty] public partial string PinStatusText { get; private set; } = string.Empty;

    /// <summary>
    /// Recomputed on read but announced only from ApplyPin, so the view sees it as of the last
    /// account or PIN refresh.
    /// </summary>
    public bool CanUsePin => _pins is not null && _dialogs is not null && _accounts?.Current is not null;

    private void ApplyPin()
    {
        Guid? accountId = _accounts?.Current?.AccountId;
        // No current account or no PIN service both give PinState.None, which reports the PIN as
        // not set.
        var state = accountId is { } id ? _pins?.GetState(id) ?? PinState.None : PinState.None;
        HasPin = state.IsSet;
        PinStatusText = state.IsSet
            ? Loc.T("PIN-код задан: лаунчер спросит его при запуске и при переключении на этот аккаунт.")
            : Loc.T("PIN-код не задан: на этом компьютере аккаунт открывается без него.");
        OnPropertyChanged(nameof(CanUsePin));
    }

    [RelayCommand]
    private async Task SetPinAsync()
    {
        // The session is captured once so the same account is used across every later await, even
        // if Current changes meanwhile.
        if (!CanUsePin || _accounts?.Current is not { } session)
        {
            return;
        }

        // Changing an existing PIN needs proof of the current one; setting the first PIN does not.
        if (HasPin && !await ProveCurrentPinAsync(session.AccountId, Loc.T("Сменить PIN-код")))
        {
            return;
        }

        var pin = await AskNewPinAsync();
        if (pin is null)
        {
            return;
        }
        // CanUsePin has already ensured the PIN service is present.
        _pins!.Set(session.AccountId, pin);
        ApplyPin();
        StatusMessage = Loc.T("PIN-код сохранён. Он понадобится при следующем запуске лаунчера и при переключении на этот аккаунт.");
    }

    [RelayCommand]
    private async Task RemovePinAsync()
    {
        // Removal is only possible when a PIN exists. Proof of the current PIN comes first, then a
        // danger confirmation.
        if (!CanUsePin || _accounts?.Current is not { } session || !HasPin)
        {
            return;
        }

        if (!await ProveCurrentPinAsync(session.AccountId, Loc.T("Убрать PIN-код")))
        {
            return;
        }
        if (!await _dialogs.ConfirmAsync(Loc.T("Убрать PIN-код?"),
            Loc.T("Любой, кто сядет за этот компьютер, сможет открыть ваш аккаунт в лаунчере без PIN."),
            Loc.T("Убрать PIN"), isDanger: true))
        {
            return;
        }

        _pins!.Remove(session.AccountId);
        ApplyPin();
        StatusMessage = Loc.T("PIN-код убран.");
    }

    /// <summary>Доказывает, что PIN вводит хозяин аккаунта: спрашивает текущий PIN и сверяет с сохранённым.</summary>
    private async Task<bool> ProveCurrentPinAsync(Guid accountId, string title)
    {
        // Аккаунт уже доказал, что ему известен пароль, — повторный вопрос про
        // PIN был бы бессмысленным: пароль сильнее любого PIN.
        if (_accounts?.PasswordProvenAccountId == accountId)
        {
            return true;
        }

        // «Слишком много неверных попыток» — намеренное выключение PIN до входа с паролем, и
        // окно дальше говорит только об этом.
        var locked = false;
        // The validator returns null to accept the entry and a message to show otherwise. Verify
        // is called only after the format check passes.
        var result = await _dialogs!.ShowAsync(new DialogRequest
        {
            Title = title,
            Message = Loc.T("Введите текущий PIN-код. Забыли его — выйдите из аккаунта и войдите с паролем: тогда PIN можно сменить без старого."),
            InputLabel = Loc.T("Текущий PIN-код"),
            InputIsSecret = true,
            InputMaxLength = AccountPinService.MaxLength,
            ConfirmText = Loc.T("Далее"),
            Validate = pin =>
            {
                // The locked flag is captured by the closure and persists across attempts in this
                // dialog. Once PasswordRequired has been seen, later entries are refused without
                // calling Verify again.
                if (locked)
                {
                    return Loc.T("Слишком много неверных попыток: войдите в аккаунт с паролем заново.");
                }
                var local = AccountPinService.Validate(pin);
                if (local is not null)
                {
                    return local;
                }
                switch (_pins!.Verify(accountId, pin))
                {
                    // NotSet is accepted, so if the PIN has disappeared in the meantime, the proof
                    // passes.
                    case PinCheck.NotSet:
                    case PinCheck.Correct:
                        return null;
                    // PasswordRequired refuses the entry and also sets locked for the rest of this
                    // dialog, unlike Paused, which only refuses this one entry.
                    case PinCheck.PasswordRequired:
                        locked = true;
                        return Loc.T("Слишком много неверных попыток: войдите в аккаунт с паролем заново.");
                    case PinCheck.Paused:
                        return Loc.T("Слишком много неверных попыток. Подождите и повторите.");
                    default:
                        return Loc.T("Неверный PIN.");
                }
            }
        });
        // The caller proceeds only when the dialog reports Confirmed.
        return result.Confirmed;
    }

    /// <summary>Новый PIN — двумя вводами, чтобы опечатка не заперла его окончательно.</summary>
    private async Task<string?> AskNewPinAsync()
    {
        // The first entry is checked against the service's format rules.
        var first = await _dialogs!.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Новый PIN-код"),
            Message = Loc.T("PIN спрашивается при запуске лаунчера и при переключении на этот аккаунт. Он защищает от случайного входа на общем компьютере, но не от вирусов и не от администратора компьютера."),
            InputLabel = Loc.F("PIN-код: {0}–{1} цифр", AccountPinService.MinLength, AccountPinService.MaxLength),
            InputIsSecret = true,
            InputMaxLength = AccountPinService.MaxLength,
            ConfirmText = Loc.T("Далее"),
            Validate = AccountPinService.Validate
        });
        // Cancelling the first dialog, or confirming with no text, aborts without saving.
        if (!first.Confirmed || first.Text is not { } pin)
        {
            return null;
        }

        var second = await _dialogs.ShowAsync(new DialogRequest
        {
            Title = Loc.T("Повторите PIN-код"),
            InputLabel = Loc.T("PIN-код ещё раз"),
            InputIsSecret = true,
            InputMaxLength = AccountPinService.MaxLength,
            ConfirmText = Loc.T("Сохранить PIN"),
            Validate = again => again == pin ? null : Loc.T("PIN-коды не совпадают.")
        });
        // Cancelling the repeat discards the first entry too, and nothing is saved.
        return second.Confirmed ? pin : null;
    }
}
