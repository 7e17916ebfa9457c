/*
 * Covers the home page, the library and launching. PlayAsync builds an AppWorld and returns its
 * Play view model along with the instance manager. Tests create builds through that manager and
 * then drive the view or view model. Click presses a button by running its bound command, but only
 * after asserting that the button is visible and enabled. UntilAsync polls a condition through
 * AppWorld. The console test does not use AppWorld: it wires the launcher to a hand-made version
 * folder and passes each launch log line through FeedProgress into the GameLogFeed that the
 * console window shows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.App.Views.Windows;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Installers;
using SyneNix.Infrastructure.Services.Minecraft.Java;
using SyneNix.Infrastructure.Services.Minecraft.Launching;

namespace SyneNix.Tests.App;

/// <summary>The home page, the library, launching a build and the game console, over the infrastructure and the stand-in.</summary>
public sealed class PlayTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [AvaloniaFact]
    public async Task PlayViewOpensWithTheHomeBuild()
    {
        (PlayViewModel play, IInstanceManagerService instances) = await PlayAsync();
        // Creates a vanilla 1.20.1 build with default runtime settings and no mod groups.
        await instances.CreateAsync(new CreateInstanceRequest("Ваниль", "1.20.1", "vanilla", null, new InstanceRuntimeSettings(), []), None);
        PlayView view = new() { DataContext = play };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();

        await play.ActivateAsync(None);
        Dispatcher.UIThread.RunJobs();

        // Once activation finishes, the view must show the build's name and a visible play button.
        Assert.Equal("Ваниль", view.FindControl<TextBlock>("SelectedBuildName")!.Text);
        Assert.True(view.FindControl<Button>("SelectedBuildPlayButton")!.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task TheCreateFormAddsABuildToTheLibrary()
    {
        (PlayViewModel play, _) = await PlayAsync();
        LibraryViewModel library = new(play);
        LibraryView view = new() { DataContext = library };
        new Window { Content = view, Width = 1200, Height = 800 }.Show();

        // Opening the form loads the version list asynchronously, so the test waits for it before
        // filling in the name.
        Click(view.FindControl<Button>("LibraryCreateButton")!);
        await UntilAsync(() => play.AvailableVersions.Count > 0);
        TextBox name = view.GetLogicalDescendants().OfType<TextBox>().Single(box => box.Name == "NewInstanceNameBox");
        name.Text = "Своя сборка";
        Click(view.GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "ConfirmCreateInstanceButton"));
        await UntilAsync(() => library.VisibleInstances.Count > 0);

        Assert.Equal("Своя сборка", library.VisibleInstances.Single().Name);
        // No version is picked, so the new build is expected to use the first available version.
        Assert.Equal(play.AvailableVersions[0], library.VisibleInstances.Single().MinecraftVersion);
        Assert.False(play.IsCreateOpen);
    }

    [AvaloniaFact]
    public async Task PlayReportsTheStagesAndStopsAtTheMissingAuthAgent()
    {
        (PlayViewModel play, IInstanceManagerService instances) = await PlayAsync();
        await instances.CreateAsync(new CreateInstanceRequest("Ваниль", "1.20.1", "vanilla", null, new InstanceRuntimeSettings(), []), None);
        await play.ActivateInstancesAsync(None);
        InstanceItemViewModel build = play.Instances.Single();
        List<string> stages = [];
        // Records every non-empty status the build reports while launching; at least three
        // distinct statuses must appear before it stops.
        build.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InstanceItemViewModel.LaunchStatus) && build.LaunchStatus.Length > 0)
            {
                stages.Add(build.LaunchStatus);
            }
        };

        await build.PlayCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(stages.Distinct().Count() >= 3, string.Join(" | ", stages));
        // The launch ends with a preparation error instead of starting the game, and IsLaunching
        // is cleared afterwards.
        Assert.StartsWith("Не удалось подготовить Loki", build.ErrorMessage);
        Assert.False(build.IsLaunching);
    }

    [AvaloniaFact]
    public async Task TheConsoleShowsTheLinesOfALaunch()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        // Builds a minimal version folder. The jar comes from GameJars.For, and the JSON names the
        // main class and passes ${classpath} and ${auth_player_name}, so the player name Steve
        // reaches the game's arguments.
        string version = Directory.CreateDirectory(Path.Combine(paths.GameDirectory, "versions", "standin-1")).FullName;
        File.Copy(CalbeTia.Stub.GameJars.For("standin-1").Client.Path, Path.Combine(version, "standin-1.jar"));
        File.WriteAllText(Path.Combine(version, "standin-1.json"), """
            {"id": "standin-1", "type": "release", "mainClass": "StandInClient", "libraries": [],
             "arguments": {"jvm": ["-cp", "${classpath}"], "game": ["--username", "${auth_player_name}"]}}
            """);
        JsonInstanceManagerService instances = new(paths);
        GameInstance instance = (await instances.CreateAsync(new CreateInstanceRequest("Stand-in", "standin-1", "vanilla", null, new InstanceRuntimeSettings(), []), None)).Instance;
        DefaultJavaResolver java = new(paths);
        DefaultGameLaunchService launcher = new(paths, new MinecraftInstallService(new HttpClient()), instances, java, new RunningGameRegistry(paths));
        // Java comes from the helper on GameLaunchServiceTests; the player name Steve is the text
        // the console is later expected to show.
        LaunchOptions options = new(instance, SyneNix.Tests.Infrastructure.GameLaunchServiceTests.Java(), 256, 512, 854, 480, false, string.Empty, string.Empty, string.Empty, string.Empty,
            false, string.Empty, string.Empty, string.Empty, "Steve", null, string.Empty);
        GameLogFeed feed = new();
        GameConsoleWindow console = new("Stand-in", feed, null, null);
        console.Show();

        GameProcessResult exit = await launcher.LaunchAsync(options, new FeedProgress(feed), None);
        // Console output can arrive after the launch result, so the test waits for the player-name
        // line before showing the exit.
        await UntilAsync(() => console.FindControl<TextBox>("ConsoleText")!.Text?.Contains("Setting user: Steve") == true);
        console.ShowExit(exit);

        // After ShowExit is given the process result, the status text must read that the game has
        // closed.
        Assert.Equal("Игра закрыта.", console.FindControl<TextBlock>("ConsoleStatus")!.Text);
    }

    private async Task<(PlayViewModel Play, IInstanceManagerService Instances)> PlayAsync()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        return (world.Play, world.Get<IInstanceManagerService>());
    }

    // What a press does: the button's bound command, once the button can be pressed.
    private static void Click(Button button)
    {
        // Fails with the button's name if the button is hidden or disabled, because a real press
        // would not be possible then.
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled, button.Name);
        button.Command!.Execute(button.CommandParameter);
    }

    private static Task UntilAsync(Func<bool> done) => AppWorld.UntilAsync(done);

    /// <summary>
    /// Adapts the launcher's progress reports to the feed that the console window reads.
    /// </summary>
    private sealed class FeedProgress(GameLogFeed feed) : IProgress<LaunchLogLine>
    {
        public void Report(LaunchLogLine value) => feed.Add(value);
    }
}
