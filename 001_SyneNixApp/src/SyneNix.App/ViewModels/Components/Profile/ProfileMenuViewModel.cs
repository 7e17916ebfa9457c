/*
 * Backs the profile drop-down by copying the signed-in session and the player avatar into bindable
 * properties. It also exposes commands that close the menu before moving elsewhere. The
 * constructor subscribes to the session and avatar change events and then applies their current
 * values, so the properties are filled at once and follow later changes. Page commands navigate by
 * route name through the sidebar service, while switching account and logging out both open the
 * auth page with clearBackStack set. SetUser lets a caller overwrite every displayed field
 * directly.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Appearance;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Pages;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;

namespace SyneNix.App.ViewModels.Components.Profile;

public partial class ProfileMenuViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly IAccountSessionService _accountSessionService;
    private readonly ISidebarNavigationService _pages;
    private readonly IDialogService? _dialogs;

    [ObservableProperty]
    public partial string UserName { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string UserEmail { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string UserStatus { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial Bitmap? UserAvatar { get; protected set; }

    [ObservableProperty]
    public partial bool IsOnline { get; protected set; }

    [ObservableProperty]
    public partial bool IsMenuOpen { get; set; }

    /// <summary>
    /// With this constructor all services are null: page commands only close the menu, and
    /// switch-account and logout return right after closing it.
    /// </summary>
    public ProfileMenuViewModel()
    {
    }

    public ProfileMenuViewModel(
        INavigationService navigationService,
        IAccountSessionService accountSessionService,
        ISidebarNavigationService pages,
        PlayerAvatarService? avatars = null,
        IDialogService? dialogs = null)
    {
        _dialogs = dialogs;
        if (avatars != null)
        {
            // The handler reads avatars.Current on each event, so any later avatar replaces the
            // bound bitmap. The assignment below covers an avatar that is already present, and
            // loading is started without being awaited.
            avatars.AvatarChanged += (_, _) => UserAvatar = avatars.Current;
            UserAvatar = avatars.Current;
            _ = avatars.EnsureLoadedAsync(CancellationToken.None);
        }

        _pages = pages;
        ArgumentNullException.ThrowIfNull(navigationService);
        ArgumentNullException.ThrowIfNull(accountSessionService);

        _navigationService = navigationService;
        _accountSessionService = accountSessionService;
        // Subscribing before the first ApplySession means no session change after construction is
        // missed.
        _accountSessionService.SessionChanged += (_, _) => ApplySession();
        ApplySession();
    }

    private void ApplySession()
    {
        var session = _accountSessionService?.Current;
        UserName = session?.DisplayName ?? string.Empty;
        // Without a session the name and status are empty and IsOnline is false. UserEmail is left
        // unchanged here.
        UserStatus = session is null ? string.Empty : Loc.T("В сети");
        IsOnline = session != null;
    }

    public void SetUser(string userName, string email, string status, bool isOnline, Bitmap? avatar)
    {
        UserName = userName;
        UserEmail = email;
        UserStatus = status;
        IsOnline = isOnline;
        UserAvatar = avatar;
    }

    [RelayCommand]
    private Task OpenProfileAsync(CancellationToken cancellationToken)
    {
        return NavigateAndCloseAsync("profile", cancellationToken);
    }

    [RelayCommand]
    private Task OpenBuildsAsync(CancellationToken cancellationToken)
    {
        return NavigateAndCloseAsync("builds", cancellationToken);
    }

    [RelayCommand]
    private Task OpenFriendsAsync(CancellationToken cancellationToken)
    {
        return NavigateAndCloseAsync("friends", cancellationToken);
    }

    [RelayCommand]
    private Task OpenSettingsAsync(CancellationToken cancellationToken)
    {
        return NavigateAndCloseAsync("settings", cancellationToken);
    }

    [RelayCommand]
    private async Task SwitchAccountAsync(CancellationToken cancellationToken)
    {
        IsMenuOpen = false;

        if (_accountSessionService is null || _navigationService is null)
            return;

        // Detach is used here rather than SignOutAsync, which LogoutAsync calls.
        _accountSessionService.Detach();
        await _navigationService.NavigateToAsync<AuthPageViewModel>(clearBackStack: true, cancellationToken);
    }

    [RelayCommand]
    private async Task LogoutAsync(CancellationToken cancellationToken)
    {
        IsMenuOpen = false;

        if (_accountSessionService is null || _navigationService is null)
            return;

        // With no dialog service, logout goes ahead without asking. A declined confirmation
        // returns before the session is touched.
        if (_dialogs is not null &&
            !await _dialogs.ConfirmAsync(
                Loc.T("Выйти из аккаунта?"),
                Loc.T("Лаунчер забудет вход на этом компьютере: чтобы играть, нужно будет снова ввести логин и пароль. Сборки и миры останутся."),
                Loc.T("Выйти")))
            return;

        // Sign-out is awaited before navigation, so if it throws, the auth page is not opened.
        await _accountSessionService.SignOutAsync(cancellationToken);
        await _navigationService.NavigateToAsync<AuthPageViewModel>(clearBackStack: true, cancellationToken);
    }

    private Task NavigateAndCloseAsync(string route, CancellationToken cancellationToken)
    {
        // The menu closes first, even when _pages is null and an already completed task is
        // returned.
        IsMenuOpen = false;
        return _pages?.NavigateAsync(route, cancellationToken) ?? Task.CompletedTask;
    }
}
