/*
 * Registers AddPresentation with a test window, two singleton pages and one view mapping, then
 * drives INavigationService. Navigating records activate and deactivate on the home page, and
 * GoBackAsync returns to it and fails once the back stack is empty. IViewRegistry builds a view
 * only for a registered page type and sets its DataContext. Navigating with clearBackStack leaves
 * nothing to go back to.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using SyneNix.Presentation.Composition;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;

namespace SyneNix.Tests.Presentation;

public sealed class NavigationTests
{
    [Fact]
    public async Task NavigatesToRegisteredPagesGoesBackAndClearsTheBackStack()
    {
        ServiceCollection services = new();
        services.AddPresentation();
        services.AddSingleton<WindowViewModelBase, ShellWindow>();
        services.AddSingleton<HomePage>();
        services.AddSingleton<DetailsPage>();
        // Transient, so each CreateView call gets a new control.
        services.AddTransient<PageView>();
        services.AddSingleton(new ViewRegistration(typeof(HomePage), typeof(PageView)));
        using ServiceProvider provider = services.BuildServiceProvider();
        INavigationService navigation = provider.GetRequiredService<INavigationService>();
        WindowViewModelBase window = provider.GetRequiredService<WindowViewModelBase>();
        HomePage home = provider.GetRequiredService<HomePage>();

        await navigation.NavigateToAsync<HomePage>();
        await navigation.NavigateToAsync<DetailsPage>();
        Assert.IsType<DetailsPage>(window.CurrentPage);
        // Leaving HomePage deactivates it; DetailsPage overrides no hooks.
        Assert.Equal(["activate", "deactivate"], home.Events);

        Assert.True(await navigation.GoBackAsync());
        Assert.Same(home, window.CurrentPage);
        // Going back reactivates the same singleton, so its event list grows.
        Assert.Equal(["activate", "deactivate", "activate"], home.Events);
        Assert.True(home.IsInitialized);
        // Home was the first page, so the stack is now empty.
        Assert.False(await navigation.GoBackAsync());

        Control view = provider.GetRequiredService<IViewRegistry>().CreateView(home);
        Assert.IsType<PageView>(view);
        Assert.Same(home, view.DataContext);
        // DetailsPage has no ViewRegistration, so the registry throws.
        Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IViewRegistry>().CreateView(new DetailsPage()));

        await navigation.NavigateToAsync<DetailsPage>();
        // Clearing drops the earlier entries, so there is nothing to go back to.
        await navigation.NavigateToAsync<HomePage>(clearBackStack: true);
        Assert.False(await navigation.GoBackAsync());
        Assert.Same(home, window.CurrentPage);
    }

    private sealed class ShellWindow : WindowViewModelBase;

    private sealed class HomePage : PageViewModelBase
    {
        public List<string> Events { get; } = [];

        public override Task ActivateAsync(CancellationToken cancellationToken)
        {
            Events.Add("activate");
            return Task.CompletedTask;
        }

        public override Task DeactivateAsync(CancellationToken cancellationToken)
        {
            Events.Add("deactivate");
            return Task.CompletedTask;
        }
    }

    private sealed class DetailsPage : PageViewModelBase;

    private sealed class PageView : Control;
}
