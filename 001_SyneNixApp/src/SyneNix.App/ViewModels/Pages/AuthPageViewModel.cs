/*
 * Drives the sign-in page: it signs in with a login and password, handles a second-factor code
 * step, switches to remembered accounts and edits the API server addresses that sign-in uses.
 * RefreshAsync loads settings, picks the culture, builds the portal links and fills the
 * saved-account list. Each sign-in action runs through RunAuthOperationAsync, which sets the busy
 * state and a cancellable token and then passes the result to HandleResultAsync. HandleResultAsync
 * either navigates to the main page, enters the code step or shows an error. The server URLs are
 * checked and saved before every password sign-in.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SyneNix.App.Services.Auth;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Localization;
using SyneNix.Core.Services.Settings;
using SyneNix.Platform.Process;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;

namespace SyneNix.App.ViewModels.Pages;

public partial class AuthPageViewModel : PageViewModelBase
{
    /// <summary>
    /// Copied to an array in the constructor, so the injected sequence is enumerated only once and
    /// the provider list does not change afterwards.
    /// </summary>
    private readonly IReadOnlyList<IAuthProvider> _authProviders;
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationRuntimeService _localizationRuntime;
    private readonly IAccountSessionService _sessions;
    private readonly INavigationService _navigation;
    private readonly IProcessHelper _processHelper;
    private readonly ILogger<AuthPageViewModel> _logger;
    private IReadOnlyList<string> _availableAuthProviders = Array.Empty<string>();
    private string _registrationUrl = string.Empty;
    private string _passwordRecoveryUrl = string.Empty;
    private string _statusText = Loc.T("Готово");
    private string _refreshLabel = Loc.T("Обновить");
    private string _providersTitle = Loc.T("Доступные провайдеры");
    /// <summary>
    /// Token source of the sign-in operation in progress, or null when none is running.
    /// CancelOperation cancels through it, and RunAuthOperationAsync clears it when the operation
    /// ends.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Holds the challenge returned by a password or saved-account sign-in until VerifyMfaAsync
    /// sends it back with the code. It is cleared whenever the page returns to the credentials step
    /// or sign-in succeeds.
    /// </summary>
    private AuthMfaChallenge? _mfaChallenge;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string login = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string password = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyMfaCommand))]
    private string mfaCode = string.Empty;

    [ObservableProperty]
    private string authApiBaseUrl = string.Empty;

    [ObservableProperty]
    private string launcherApiBaseUrl = string.Empty;

    [ObservableProperty]
    private string contentApiBaseUrl = string.Empty;

    /// <summary>
    /// Selects between the two form states. The attributes raise change events for
    /// IsCredentialsStep and ShowSavedAccounts. The OnPropertyChanged override also re-evaluates
    /// both sign-in commands when this value changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredentialsStep))]
    [NotifyPropertyChangedFor(nameof(ShowSavedAccounts))]
    public partial bool IsMfaStep { get; protected set; }

    public ObservableCollection<SavedAccountItemViewModel> SavedAccounts { get; } = new();

    /// <summary>
    /// Depends on the collection count and the current step. The constructor's CollectionChanged
    /// handler and IsMfaStep's notification keep bindings current.
    /// </summary>
    public bool ShowSavedAccounts => SavedAccounts.Count > 0 && IsCredentialsStep;

    [ObservableProperty]
    private bool isServerSettingsVisible;

    public bool IsCredentialsStep => !IsMfaStep;

    public IReadOnlyList<string> AvailableAuthProviders
    {
        get => _availableAuthProviders;
        protected set => SetProperty(ref _availableAuthProviders, value);
    }

    public string RegistrationUrl
    {
        get => _registrationUrl;
        protected set => SetProperty(ref _registrationUrl, value);
    }

    public string PasswordRecoveryUrl
    {
        get => _passwordRecoveryUrl;
        protected set => SetProperty(ref _passwordRecoveryUrl, value);
    }

    public string StatusText
    {
        get => _statusText;
        protected set => SetProperty(ref _statusText, value);
    }

    public string RefreshLabel
    {
        get => _refreshLabel;
        protected set => SetProperty(ref _refreshLabel, value);
    }

    public string ProvidersTitle
    {
        get => _providersTitle;
        protected set => SetProperty(ref _providersTitle, value);
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public AuthPageViewModel(
        IEnumerable<IAuthProvider> authProviders,
        ISettingsService settingsService,
        ILocalizationRuntimeService localizationRuntime,
        IAccountSessionService sessions,
        INavigationService navigation,
        IProcessHelper processHelper,
        ILogger<AuthPageViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(authProviders);
        ArgumentNullException.ThrowIfNull(settingsService);
        ArgumentNullException.ThrowIfNull(localizationRuntime);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(processHelper);
        ArgumentNullException.ThrowIfNull(logger);

        _authProviders = authProviders.ToArray();
        _settingsService = settingsService;
        _localizationRuntime = localizationRuntime;
        _sessions = sessions;
        _navigation = navigation;
        _processHelper = processHelper;
        _logger = logger;
        // The command ignores outside cancellation and always refreshes with
        // CancellationToken.None.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None));
        // Count changes do not raise property events on the view model by themselves, so each add
        // or clear re-announces ShowSavedAccounts.
        SavedAccounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ShowSavedAccounts));
    }

    /// <summary>
    /// Leaves every service null and gives RefreshCommand a body that does nothing. Members that
    /// use services rely on not being reached through this constructor, and LoadSavedAccountsAsync
    /// has its own null check.
    /// </summary>
    protected AuthPageViewModel()
    {
        _authProviders = Array.Empty<IAuthProvider>();
        _settingsService = null!;
        _localizationRuntime = null!;
        _sessions = null!;
        _navigation = null!;
        _processHelper = null!;
        _logger = null!;
        RefreshCommand = new AsyncRelayCommand(() => Task.CompletedTask);
    }

    public override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // If the refresh throws, the exception propagates and IsInitialized stays false.
        await RefreshAsync(cancellationToken);
        IsInitialized = true;
    }

    /// <summary>Shows a transient notice above the sign-in form (e.g. logout/session cleared).</summary>
    public void ShowNotice(string? message)
    {
        // Blank or null messages are ignored, so an existing error stays on screen rather than
        // being cleared.
        if (!string.IsNullOrWhiteSpace(message))
        {
            ErrorMessage = message;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // IsBusy and IsMfaStep feed both CanExecute checks but carry no command-notification
        // attributes here, so the commands are refreshed manually.
        if (e.PropertyName is nameof(IsBusy) or nameof(IsMfaStep))
        {
            SignInCommand.NotifyCanExecuteChanged();
            VerifyMfaCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The login must contain non-whitespace text. The password only has to be non-empty, so a
    /// password made of spaces is allowed and is sent untrimmed.
    /// </summary>
    private bool CanSignIn() => !IsBusy && !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrEmpty(Password);

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        // Invalid server URLs stop the sign-in before any busy state is set.
        // SaveServerSettingsAsync has already shown the error and opened the server fields.
        if (!await SaveServerSettingsAsync())
        {
            return;
        }

        await RunAuthOperationAsync(Loc.T("Вход…"), async ct =>
        {
            var result = await _sessions.SignInAsync(Login.Trim(), Password, ct);
            // The password is cleared only when it has been accepted, either with full sign-in or
            // with a code challenge. After a rejected attempt it stays in the field so the user
            // can retry.
            if (result.IsAuthenticated || result.MfaChallenge is not null)
            {
                Password = string.Empty;
            }

            await HandleResultAsync(result);
        });
    }

    private bool CanVerifyMfa() => !IsBusy && IsMfaStep && !string.IsNullOrWhiteSpace(MfaCode);

    [RelayCommand(CanExecute = nameof(CanVerifyMfa))]
    private async Task VerifyMfaAsync()
    {
        // Without a stored challenge there is nothing to verify, so the page returns to the
        // credentials step with an expiry message.
        if (_mfaChallenge is null)
        {
            BackToCredentials(Loc.T("Подтверждение входа истекло. Войдите заново."));
            return;
        }

        await RunAuthOperationAsync(Loc.T("Проверка кода…"), async ct =>
        {
            var result = await _sessions.VerifyMfaAsync(Login.Trim(), _mfaChallenge, MfaCode.Trim(), ct);
            MfaCode = string.Empty;
            // Any failed verification drops the challenge and returns to the credentials step, so
            // a wrong code means signing in with the password again.
            if (!result.IsAuthenticated)
            {
                BackToCredentials(result.ErrorMessage ?? Loc.T("Не удалось подтвердить вход."));
                return;
            }

            await HandleResultAsync(result);
        });
    }

    /// <summary>
    /// Signs in with a remembered account's stored session — no credentials are
    /// re-entered. On failure the short login is kept (so registering this account
    /// again is just "type the password") and the saved list is refreshed.
    /// </summary>
    private async Task SwitchToSavedAccountAsync(SavedAccountItemViewModel account)
    {
        // This method is reached through each saved item's callback rather than a command with
        // CanExecute, so it checks the busy state itself.
        if (IsBusy)
        {
            return;
        }

        await RunAuthOperationAsync(
            Loc.F("Вход как {0}…", account.DisplayName),
            async ct =>
            {
                var result = await _sessions.SwitchToAsync(account.AccountId, ct);
                // Any result that is not full sign-in counts here, including a code challenge. The
                // login field is pre-filled and the list reloaded before HandleResultAsync shows
                // the error or enters the code step.
                if (!result.IsAuthenticated)
                {
                    Login = account.DisplayName;
                    await LoadSavedAccountsAsync(ct);
                }

                await HandleResultAsync(result);
            });
    }

    private async Task LoadSavedAccountsAsync(CancellationToken cancellationToken)
    {
        // Only the protected constructor leaves this null. This lets a derived instance refresh
        // without a session service.
        if (_sessions is null)
        {
            return;
        }

        var accounts = await _sessions.ListSavedAccountsAsync(cancellationToken);
        // The list is rebuilt from scratch each time. Every item gets SwitchToSavedAccountAsync as
        // its action.
        SavedAccounts.Clear();
        foreach (var account in accounts)
        {
            SavedAccounts.Add(new SavedAccountItemViewModel(account, SwitchToSavedAccountAsync));
        }
    }

    [RelayCommand]
    private void BackToLogin() => BackToCredentials(null);

    [RelayCommand]
    private void CancelOperation() => _operation?.Cancel();

    /// <summary>Shows/hides the server address fields for users who sign in via a self-hosted password API.</summary>
    [RelayCommand]
    private void ToggleServerSettings() => IsServerSettingsVisible = !IsServerSettingsVisible;

    /// <summary>Saves the API servers the login flow uses (http(s) URLs).</summary>
    [RelayCommand]
    private async Task ApplyServerSettingsAsync()
    {
        // Clears any earlier error first, so only a new validation failure is shown. The server
        // fields close only after a successful save.
        ErrorMessage = null;
        if (await SaveServerSettingsAsync())
        {
            IsServerSettingsVisible = false;
        }
    }

    [RelayCommand]
    private Task OpenRegistrationAsync() => OpenPortalPageAsync(
        RegistrationUrl,
        Loc.T("Страница регистрации открыта в браузере. Создайте аккаунт и возвращайтесь сюда, чтобы войти."));

    [RelayCommand]
    private Task OpenPasswordRecoveryAsync() => OpenPortalPageAsync(
        PasswordRecoveryUrl,
        Loc.T("Страница восстановления открыта в браузере. Задайте новый пароль по ссылке из письма и войдите здесь."));

    private async Task OpenPortalPageAsync(string? url, string openedText)
    {
        // Accepts only absolute http or https addresses. Null, relative or other-scheme values get
        // the settings error and no browser call is made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            ErrorMessage = Loc.T("Адрес сайта CalbeTia в настройках некорректен. Откройте calbetiacorp.org в браузере.");
            return;
        }

        try
        {
            await _processHelper.OpenUrlAsync(uri, CancellationToken.None);
            ErrorMessage = null;
            StatusText = openedText;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not open the portal page in the browser.");
            // Includes the full address in the error so the user can open it by hand.
            ErrorMessage = Loc.F("Не удалось открыть браузер. Откройте вручную: {0}", uri.AbsoluteUri);
        }
    }

    private async Task RunAuthOperationAsync(string busyText, Func<CancellationToken, Task> operation)
    {
        // The token source is disposed when the method returns. The finally block nulls _operation
        // first, so CancelOperation never reaches a disposed source.
        using var cts = new CancellationTokenSource();
        _operation = cts;
        IsBusy = true;
        ErrorMessage = null;
        StatusText = busyText;
        try
        {
            await operation(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            StatusText = Loc.T("Операция отменена.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Authentication failed unexpectedly.");
            ErrorMessage = Loc.T("Не удалось выполнить вход: непредвиденная ошибка. Подробности в журнале.");
            StatusText = string.Empty;
        }
        finally
        {
            // Always runs, so the busy flag and the cancel handle are reset even after failures.
            // Resetting IsBusy also re-enables the commands through OnPropertyChanged.
            _operation = null;
            IsBusy = false;
        }
    }

    private async Task HandleResultAsync(AuthResult result)
    {
        // Three outcomes are checked in order: authenticated, then code challenge, then failure.
        // The code step is entered only when sign-in is not already complete.
        if (result.IsAuthenticated)
        {
            StatusText = Loc.T("Вход выполнен.");
            // The code-step state is cleared before navigating, so the page is back in the
            // credentials state if it is shown again.
            IsMfaStep = false;
            _mfaChallenge = null;
            await _navigation.NavigateToAsync<MainPageViewModel>(true);
            return;
        }

        if (result.MfaChallenge is not null)
        {
            _mfaChallenge = result.MfaChallenge;
            IsMfaStep = true;
            StatusText = Loc.T("Введите код из приложения-аутентификатора.");
            return;
        }

        ErrorMessage = result.ErrorMessage ?? Loc.T("Не удалось выполнить вход.");
        StatusText = string.Empty;
    }

    private void BackToCredentials(string? error)
    {
        _mfaChallenge = null;
        MfaCode = string.Empty;
        IsMfaStep = false;
        ErrorMessage = error;
        // The sign-in prompt appears only when there is no error to show. When there is an error,
        // the status line is blanked so it does not compete with the error.
        StatusText = error is null ? Loc.T("Введите логин и пароль.") : string.Empty;
    }

    /// <summary>Validates and persists the API server URLs. Returns false if one is not a valid http(s) URL.</summary>
    private async Task<bool> SaveServerSettingsAsync()
    {
        var authUrl = AuthApiBaseUrl.Trim();
        var launcherUrl = LauncherApiBaseUrl.Trim();
        var contentUrl = ContentApiBaseUrl.Trim();
        // The auth URL is required. The launcher and content URLs may be left empty and are
        // validated only when something is entered.
        if (!IsHttpUrl(authUrl))
        {
            IsServerSettingsVisible = true;
            ErrorMessage = Loc.T("Укажите адрес FT Auth API (http:// или https://).");
            return false;
        }

        if (launcherUrl.Length > 0 && !IsHttpUrl(launcherUrl))
        {
            IsServerSettingsVisible = true;
            ErrorMessage = Loc.T("Адрес FT Launcher API должен начинаться с http:// или https://.");
            return false;
        }

        if (contentUrl.Length > 0 && !IsHttpUrl(contentUrl))
        {
            IsServerSettingsVisible = true;
            ErrorMessage = Loc.T("Адрес FT Content API должен начинаться с http:// или https://.");
            return false;
        }

        var settings = await _settingsService.LoadAsync(CancellationToken.None);
        // The trimmed values are compared exactly with the stored ones, so only real changes are
        // written. For example, adding a trailing slash counts as a change and triggers a save.
        if (settings.FtApiBaseUrl == authUrl
            && settings.SyneNixApiBaseUrl == launcherUrl
            && settings.FtContentApiBaseUrl == contentUrl)
        {
            return true;
        }

        await _settingsService.SaveAsync(
            settings with
            {
                FtApiBaseUrl = authUrl,
                SyneNixApiBaseUrl = launcherUrl,
                FtContentApiBaseUrl = contentUrl
            },
            CancellationToken.None);
        _logger.LogInformation("API endpoints updated from the sign-in page.");
        return true;
    }

    private static bool IsHttpUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken);
        var culture = string.IsNullOrWhiteSpace(settings.Language) ? "ru-RU" : settings.Language;
        // If the configured culture, or the default when the setting is blank, fails to load, the
        // method falls back to ru-RU once. The result of that fallback is not checked.
        if (!(await _localizationRuntime.UseCultureAsync(culture, cancellationToken)).Success)
        {
            await _localizationRuntime.UseCultureAsync("ru-RU", cancellationToken);
        }

        Title = _localizationRuntime.Translate("page.auth.title");
        RefreshLabel = _localizationRuntime.Translate("action.refresh");
        ProvidersTitle = _localizationRuntime.Translate("page.auth.providers");
        AvailableAuthProviders = _authProviders.Select(provider => provider.DisplayName).ToList();
        // TrimEnd removes every trailing slash. A portal setting ending in "//" therefore yields a
        // single slash before "/account/register" or "/account/forgot-password" is appended.
        var portalUrl = (string.IsNullOrWhiteSpace(settings.AccountPortalUrl)
            ? "https://account.portal.example"
            : settings.AccountPortalUrl.Trim()).TrimEnd('/');
        // A configured registration URL replaces the derived one. The recovery URL is always
        // derived from the portal address.
        RegistrationUrl = string.IsNullOrWhiteSpace(settings.RegistrationUrl)
            ? portalUrl + "/account/register"
            : settings.RegistrationUrl.Trim();
        PasswordRecoveryUrl = portalUrl + "/account/forgot-password";
        AuthApiBaseUrl = settings.FtApiBaseUrl;
        LauncherApiBaseUrl = settings.SyneNixApiBaseUrl;
        ContentApiBaseUrl = settings.FtContentApiBaseUrl;
        // The server fields open automatically when no auth URL is stored, since
        // SaveServerSettingsAsync would reject any sign-in until one is entered.
        IsServerSettingsVisible = string.IsNullOrWhiteSpace(settings.FtApiBaseUrl);
        StatusText = _localizationRuntime.Translate("page.auth.prompt");
        await LoadSavedAccountsAsync(cancellationToken);
        _logger.LogInformation("Auth page refreshed with {ProviderCount} providers.", AvailableAuthProviders.Count);
    }
}
