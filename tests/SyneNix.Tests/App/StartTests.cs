/*
 * Runs the program's start, App.StartAsync on the world's host, against a shown MainWindow that
 * uses DiViewLocator, and checks which page the shell view model ends on. Open binds the window to
 * the MainWindowViewModel and records the type of each page it is given, so a test can assert the
 * exact sequence. Worlds built with ComposeAsync on new paths have no saved sign-in, while a world
 * composed on another world's paths starts from what that world saved.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SyneNix.App;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Di;
using SyneNix.App.ViewModels;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Views.Pages;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.Tests.App;

/// <summary>The program's start: the welcome page, the restored sign-in with its PIN, the sign-in page and back.</summary>
public sealed class StartTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task WithNoSavedSignInTheWelcomePageGivesWayToTheSignInPage()
    {
        AppWorld world = await AppWorld.ComposeAsync(standIn, TestDataRoot.NewPaths());
        (MainWindow window, List<Type> pages) = Open(world);

        await SyneNix.App.App.StartAsync(world.Host);
        await AppWorld.UntilAsync(() => window.GetVisualDescendants().OfType<AuthPage>().Any());

        // Exactly two pages, in order: the welcome page, then the sign-in page.
        Assert.Equal([typeof(WelcomePageViewModel), typeof(AuthPageViewModel)], pages);
    }

    [AvaloniaFact]
    public async Task SigningInReachesTheMainPageAndSwitchingAccountLeadsBack()
    {
        AppWorld world = await AppWorld.ComposeAsync(standIn, TestDataRoot.NewPaths());
        (MainWindow window, _) = Open(world);
        await SyneNix.App.App.StartAsync(world.Host);
        AuthPageViewModel auth = (AuthPageViewModel)world.Get<MainWindowViewModel>().CurrentPage!;

        auth.Login = "steve";
        auth.Password = "wrong-pass";
        await auth.SignInCommand.ExecuteAsync(null);
        // A wrong password leaves the same sign-in page current and sets the error text.
        Assert.Same(auth, world.Get<MainWindowViewModel>().CurrentPage);
        Assert.Equal("Неверный логин или пароль.", auth.ErrorMessage);

        auth.Password = "steve-pass";
        await auth.SignInCommand.ExecuteAsync(null);
        await AppWorld.UntilAsync(() => window.GetVisualDescendants().OfType<MainPage>().Any());

        MainPageViewModel main = Assert.IsType<MainPageViewModel>(world.Get<MainWindowViewModel>().CurrentPage);
        // Switching account from the sidebar profile returns the shell to a sign-in page.
        await main.Sidebar.Profile.SwitchAccountCommand.ExecuteAsync(null);
        Assert.IsType<AuthPageViewModel>(world.Get<MainWindowViewModel>().CurrentPage);
    }

    [AvaloniaFact]
    public async Task ASavedSignInWithAPinAsksForItAtTheStart()
    {
        AppWorld first = await AppWorld.CreateAsync(standIn, "steve");
        // The first world signs in as steve and sets PIN 4821 for that account; the second world
        // is composed on the same paths, so its start finds that sign-in.
        first.Get<AccountPinService>().Set(first.Get<IAccountSessionService>().Current!.AccountId, "4821");

        AppWorld world = await AppWorld.ComposeAsync(standIn, first.Paths);
        (MainWindow window, _) = Open(world);
        // StartAsync is not awaited yet because it waits on the PIN dialog, which the test fills
        // in and confirms once Dialogs.Current appears.
        Task starting = SyneNix.App.App.StartAsync(world.Host);
        await AppWorld.UntilAsync(() => world.Dialogs.Current is not null);
        world.Dialogs.Current!.InputText = "4821";
        world.Dialogs.Current.ConfirmCommand.Execute(null);
        await starting;

        Assert.IsType<MainPageViewModel>(world.Get<MainWindowViewModel>().CurrentPage);
        Assert.Equal("Steve", world.Get<IAccountSessionService>().Current!.DisplayName);
    }

    /// <summary>The main window as App shows it; the pages it is given are noted in turn.</summary>
    private static (MainWindow Window, List<Type> Pages) Open(AppWorld world)
    {
        MainWindow window = world.Get<MainWindow>();
        MainWindowViewModel shell = world.Get<MainWindowViewModel>();
        window.DataContext = shell;
        window.DataTemplates.Add(world.Get<DiViewLocator>());
        List<Type> pages = [];
        // Only CurrentPage changes are recorded, and the handler is attached before StartAsync
        // runs, so the first page set during the start is caught.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WindowViewModelBase.CurrentPage))
            {
                pages.Add(shell.CurrentPage!.GetType());
            }
        };
        window.Show();
        return (window, pages);
    }
}
