using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SyneNix.App.Services.Appearance;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Friends;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Launching;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.Services.Sound;
using SyneNix.App.Services.Theming;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Sound;
using SyneNix.Core.Services.Security;
using SyneNix.Infrastructure.Diagnostics;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.App.ViewModels.Components.Dialogs;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Composition;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Tests.App;

/// <summary>
/// The App's services and pages registered as ProgramDi registers them, over the infrastructure pointed at the
/// stand-in, with a data root and a signed-in player of the test's own.
/// </summary>
internal sealed class AppWorld
{
    private AppWorld(ServiceProvider services, AppPaths paths)
    {
        Services = services;
        Paths = paths;
    }

    public ServiceProvider Services { get; }

    public AppPaths Paths { get; }

    public DialogService Dialogs => Get<DialogService>();

    public PlayViewModel Play => Get<PlayViewModel>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<AppWorld> CreateAsync(StandIn standIn, string player = "steve")
    {
        AppPaths paths = TestDataRoot.NewPaths();
        LauncherSettings settings = standIn.Settings with
        {
            AutoDownloadJava = false,
            HomeLayout = PlayViewModel.SelectedBuildLayout,
            ServerRootDirectory = paths.ServerDirectory,
        };
        ServiceCollection services = new();
        services.AddInfrastructure()
            .AddSingleton(paths)
            // This machine has no system keyring: sign-ins are kept in the launcher's own file store.
            .AddSingleton<ISecretStore>(sp => sp.GetRequiredService<FileSecretStore>())
            .AddSingleton<ISupportReportService>(new SupportReportService(paths, Path.Combine(paths.Root, "reports")));
        services.TryAddSingleton<AccountPinService>();
        services.TryAddSingleton<IAccountUnlock, PinUnlockPrompt>();
        services.TryAddSingleton<AccountSessionService>();
        services.TryAddSingleton<IAccountSessionService>(sp => sp.GetRequiredService<AccountSessionService>());
        services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<AccountSessionService>());
        services.AddSingleton<ICurrentAccountProvider>(sp => sp.GetRequiredService<AccountSessionService>());
        services.TryAddSingleton<PlayerAvatarService>();
        services.TryAddTransient<AppearanceViewModel>();
        services.TryAddTransient<ProfileViewModel>();
        services.TryAddSingleton<FriendPageRequest>();
        services.TryAddTransient<FriendsViewModel>();
        services.TryAddTransient<LocalServersViewModel>();
        services.TryAddSingleton<DialogService>();
        services.TryAddSingleton<IDialogService>(sp => sp.GetRequiredService<DialogService>());
        services.TryAddSingleton(new ImageLoaderOptions());
        services.TryAddSingleton<IImageLoaderService, ImageLoaderService>();
        services.TryAddSingleton<GameSessionCoordinator>();
        services.TryAddSingleton<PlayViewModel>();
        services.TryAddSingleton<BuildPageRequest>();
        services.TryAddSingleton<ModsEditSession>();
        services.TryAddSingleton<BuildModsService>();
        services.TryAddSingleton<BuildDetailsViewModel>();
        services.TryAddSingleton<ServerPageRequest>();
        services.TryAddSingleton<ServersViewModel>();
        services.TryAddSingleton<ISidebarNavigationService, SidebarNavigationService>();
        services.TryAddSingleton<ModPageRequest>();
        services.TryAddSingleton<PackPageRequest>();
        services.TryAddSingleton<ModsViewModel>();
        services.TryAddSingleton<PackDetailsViewModel>();
        services.TryAddSingleton<AppearanceState>();
        services.TryAddSingleton<AppearanceProfileStore>();
        services.TryAddSingleton<AppearanceThemeStore>();
        services.TryAddSingleton<IThemeService, ThemeService>();
        services.TryAddSingleton<ISoundService, SystemSoundService>();
        services.TryAddSingleton<SoundNotifier>();
        services.TryAddTransient<SettingsViewModel>();
        AppWorld world = new(services.BuildServiceProvider(), paths);
        await world.Get<ISettingsService>().SaveAsync(settings, CancellationToken.None);
        Assert.True((await world.Get<AccountSessionService>().SignInAsync(player, player + "-pass", CancellationToken.None)).IsAuthenticated);
        return world;
    }

    public async Task<GameInstanceProfile> CreateBuildAsync(string name, string loader = "vanilla") =>
        await Get<IInstanceManagerService>().CreateAsync(
            new CreateInstanceRequest(name, "1.20.1", loader, null, new InstanceRuntimeSettings(), []), CancellationToken.None);

    /// <summary>Runs a command and answers each question it asks with the confirm button.</summary>
    public async Task ConfirmingAsync(Func<Task> command, Action<DialogViewModel>? answer = null)
    {
        Task running = command();
        while (true)
        {
            await UntilAsync(() => Dialogs.Current is not null || running.IsCompleted);
            if (Dialogs.Current is not { } dialog)
            {
                break;
            }

            answer?.Invoke(dialog);
            dialog.ConfirmCommand.Execute(null);
            await UntilAsync(() => Dialogs.Current != dialog || running.IsCompleted);
        }

        await running;
    }

    public static async Task UntilAsync(Func<bool> done)
    {
        DateTime deadline = DateTime.UtcNow.AddMinutes(2);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
