using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Security;
using SyneNix.Infrastructure.Diagnostics;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.App.ViewModels.Components.Dialogs;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Settings;
using Microsoft.Extensions.Hosting;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Tests.App;

/// <summary>
/// The App's services and pages as App composes them (App.ConfigureServices), pointed at the stand-in,
/// with a data root and a signed-in player of the test's own.
/// </summary>
internal sealed class AppWorld
{
    private AppWorld(IHost host, AppPaths paths)
    {
        Host = host;
        Paths = paths;
    }

    public IHost Host { get; }

    public IServiceProvider Services => Host.Services;

    public AppPaths Paths { get; }

    public DialogService Dialogs => Get<DialogService>();

    public PlayViewModel Play => Get<PlayViewModel>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<AppWorld> CreateAsync(StandIn standIn, string player = "steve")
    {
        AppWorld world = await ComposeAsync(standIn, TestDataRoot.NewPaths());
        Assert.True((await world.Get<AccountSessionService>().SignInAsync(player, player + "-pass", CancellationToken.None)).IsAuthenticated);
        return world;
    }

    /// <summary>The services over a data root whose settings point at the stand-in; nobody is signed in yet.</summary>
    public static async Task<AppWorld> ComposeAsync(StandIn standIn, AppPaths paths)
    {
        LauncherSettings settings = standIn.Settings with
        {
            AutoDownloadJava = false,
            HomeLayout = PlayViewModel.SelectedBuildLayout,
        };
        HostApplicationBuilder builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        SyneNix.App.App.ConfigureServices(builder.Services, builder.Configuration)
            .AddSingleton(paths)
            // This machine has no system keyring: sign-ins are kept in the launcher's own file store.
            .AddSingleton<ISecretStore>(sp => sp.GetRequiredService<FileSecretStore>())
            .AddSingleton<ISupportReportService>(new SupportReportService(paths, Path.Combine(paths.Root, "reports")));
        AppWorld world = new(builder.Build(), paths);
        await world.Get<ISettingsService>().SaveAsync(settings, CancellationToken.None);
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
