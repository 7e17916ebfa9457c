/*
 * Registers the desktop app's window, services, view models and page view/view-model pairs in a
 * dependency-injection container, and also builds a smaller, validated container for design-time
 * previews. The host registration mostly uses TryAdd calls, so a service type already registered
 * before it keeps its earlier registration. Page pairs go through AddPage with an explicit
 * lifetime. The design container registers image loading, the view registry and locator, the
 * profile menu and six pages, pairing each view with its view model and, when found by a naming
 * convention, with a design-time view model as well.
 */
using System;
using System.IO;
using Avalonia.Controls;
using SyneNix.App.Extensions;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Di;
using SyneNix.App.Services.Friends;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Launching;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Notifications;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.Services.Sound;
using SyneNix.App.ViewModels;
using SyneNix.App.ViewModels.Components.Common;
using SyneNix.App.ViewModels.Components.Profile;
using SyneNix.App.ViewModels.Components.Shell;
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Services.Theming;
using SyneNix.App.Views.Pages;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Sound;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Platform.Process;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyneNix.App;

public static class ProgramDi
{
    /// <summary>
    /// Throws ArgumentNullException on a null collection and returns the same collection so calls
    /// can be chained.
    /// </summary>
    public static IServiceCollection AddAvaloniaHost(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddTransient<MainWindow>();
        services.TryAddSingleton<AppearanceState>();
        services.TryAddSingleton<Services.Appearance.PlayerAvatarService>();
        services.TryAddSingleton<DialogService>();
        // The interface is forwarded to the concrete singleton so both resolve to one
        // DialogService; mapping the interface directly to the type would create a second
        // instance.
        services.TryAddSingleton<IDialogService>(sp => sp.GetRequiredService<DialogService>());
        services.TryAddSingleton<MainWindowViewModel>();
        // Resolving the base window view model yields the same MainWindowViewModel singleton.
        services.TryAddSingleton<WindowViewModelBase>(serviceProvider => serviceProvider.GetRequiredService<MainWindowViewModel>());
        services.TryAddSingleton<IViewRegistry, ViewRegistry>();
        services.TryAddSingleton<DiViewLocator>();
        services.TryAddSingleton<AppearanceProfileStore>();
        services.TryAddSingleton<AppearanceThemeStore>();
        services.TryAddSingleton<ISoundService, SystemSoundService>();
        services.TryAddSingleton<SoundNotifier>();
        services.TryAddSingleton<IProcessHelper, DefaultProcessHelper>();
        services.TryAddSingleton<IThemeService, ThemeService>();
        services.TryAddSingleton<AccountPinService>();
        services.TryAddSingleton<IAccountUnlock, PinUnlockPrompt>();
        services.TryAddSingleton<AccountSessionService>();
        services.TryAddSingleton<IAccountSessionService>(sp => sp.GetRequiredService<AccountSessionService>());
        // Unlike the surrounding lines these two use AddSingleton, so an existing registration for
        // the interface is not skipped; a single resolve takes the last registration, which here
        // forwards to the one AccountSessionService.
        services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<AccountSessionService>());
        services.AddSingleton<ICurrentAccountProvider>(sp => sp.GetRequiredService<AccountSessionService>());
        services.TryAddTransient<ProfileMenuViewModel>();
        services.TryAddSingleton<ISidebarNavigationService, SidebarNavigationService>();
        services.TryAddSingleton<SidebarPinService>();
        services.TryAddTransient<SidebarViewModel>();
        services.TryAddSingleton<ShellActivityCenterViewModel>();
        services.TryAddTransient<IPageHeaderActions, PageHeaderActions>();
        services.TryAddTransient<PageHeaderViewModel>();

        // The factory runs on first resolve and needs AppPaths from the container; a Root of
        // "/data" gives a cache directory of "/data/cache/images".
        services.TryAddSingleton(provider => new ImageLoaderOptions
        {
            DiskCacheDirectory = Path.Combine(provider.GetRequiredService<AppPaths>().Root, "cache", "images"),
        });
        services.TryAddSingleton<IImageLoaderService, ImageLoaderService>();

        // Welcome and auth pages are passed a transient lifetime and every page from MainPage on a
        // singleton lifetime.
        services.AddPage<WelcomePage, WelcomePageViewModel>(ServiceLifetime.Transient);
        services.AddPage<AuthPage, AuthPageViewModel>(ServiceLifetime.Transient);
        services.AddPage<MainPage, MainPageViewModel>(ServiceLifetime.Singleton);

        services.AddPage<Views.Custom.Main.PlayView, PlayViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.LibraryView, LibraryViewModel>(ServiceLifetime.Singleton);
        // Request objects are singletons, so every resolve from this container shares one
        // instance.
        services.TryAddSingleton<BuildPageRequest>();
        services.TryAddSingleton<ModsEditSession>();
        services.TryAddSingleton<BuildModsService>();
        services.AddPage<Views.Custom.Main.BuildDetailsView, BuildDetailsViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.ServersView, ServersViewModel>(ServiceLifetime.Singleton);
        services.TryAddSingleton<ServerPageRequest>();
        services.AddPage<Views.Custom.Main.ServerDetailsView, ServerDetailsViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.ModsView, ModsViewModel>(ServiceLifetime.Singleton);
        services.TryAddSingleton<ModPageRequest>();
        services.AddPage<Views.Custom.Main.ModDetailsView, ModDetailsViewModel>(ServiceLifetime.Singleton);
        services.TryAddSingleton<PackPageRequest>();
        services.AddPage<Views.Custom.Main.PackDetailsView, PackDetailsViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.AppearanceView, AppearanceViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.SettingsView, SettingsViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.ProfileView, ProfileViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.FriendsView, FriendsViewModel>(ServiceLifetime.Singleton);
        services.AddPage<Views.Custom.Main.LocalServersView, LocalServersViewModel>(ServiceLifetime.Singleton);
        services.TryAddSingleton<FriendPageRequest>();
        services.AddPage<Views.Custom.Main.FriendDetailsView, FriendDetailsViewModel>(ServiceLifetime.Singleton);
        services.TryAddSingleton<GameSessionCoordinator>();
        services.TryAddSingleton<SocialNotificationPoller>();
        services.TryAddSingleton<FriendPresenceCoordinator>();

        return services;
    }

    /// <summary>
    /// The caller owns the returned ServiceProvider and its disposal. With ValidateOnBuild, a
    /// registered service whose dependencies are not in this reduced set throws at
    /// BuildServiceProvider rather than at first resolve.
    /// </summary>
    public static ServiceProvider CreateDesignServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IViewRegistry, ViewRegistry>();
        services.AddSingleton<DiViewLocator>();
        // The options are created through their constructor here, so no disk cache directory is
        // derived from AppPaths as in the host registration.
        services.TryAddSingleton<ImageLoaderOptions>();
        services.TryAddSingleton<IImageLoaderService, ImageLoaderService>();
        services.TryAddTransient<ProfileMenuViewModel>();

        AddDesignPage<WelcomePage, WelcomePageViewModel>(services);
        AddDesignPage<AuthPage, AuthPageViewModel>(services);
        AddDesignPage<MainPage, MainPageViewModel>(services);
        AddDesignPage<Views.Custom.Main.PlayView, PlayViewModel>(services);
        AddDesignPage<Views.Custom.Main.ServersView, ServersViewModel>(services);
        AddDesignPage<Views.Custom.Main.ModsView, ModsViewModel>(services);

        return services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateScopes = true,
            ValidateOnBuild = true,
        });
    }

    /// <summary>
    /// Registers the view as transient plus a ViewRegistration pairing it with TViewModel, then
    /// looks for a design-time view model in the same assembly.
    /// </summary>
    private static void AddDesignPage<TView, TViewModel>(IServiceCollection services)
        where TView : Control
        where TViewModel : PageViewModelBase
    {
        services.AddTransient<TView>();
        services.AddSingleton(new ViewRegistration(typeof(TViewModel), typeof(TView)));

        var viewModelType = typeof(TViewModel);
        // For a namespace SyneNix.App.ViewModels.Pages and type WelcomePageViewModel this yields
        // SyneNix.App.DesignViewModels.Pages.DesignWelcomePageViewModel. The match needs dots on
        // both sides, so a namespace ending in ".ViewModels" is left unchanged, and a null
        // namespace yields ".DesignWelcomePageViewModel".
        var designTypeName = (viewModelType.Namespace ?? string.Empty).Replace(
            ".ViewModels.",
            ".DesignViewModels.",
            StringComparison.Ordinal);
        designTypeName += ".Design" + viewModelType.Name;

        // With throwOnError false a missing type returns null instead of throwing; the lookup is
        // case-sensitive and searches only the view model's assembly.
        var designViewModelType = viewModelType.Assembly.GetType(designTypeName, false, ignoreCase: false);
        // A found type that is not assignable to TViewModel is ignored, so only a compatible
        // design view model gets a registration.
        if (designViewModelType != null && viewModelType.IsAssignableFrom(designViewModelType))
        {
            // A second registration maps the design view model type to the same view.
            services.AddSingleton(new ViewRegistration(designViewModelType, typeof(TView)));
        }
    }
}
