/*
 * Shows pages by view-model type and keeps the pages left behind so GoBackAsync can return to
 * them; the window runs the deactivate, initialize and activate steps, and the back stack is the
 * only state held here.
 */
using SyneNix.Presentation.Mvvm;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Shows pages in the window and keeps the pages left behind for <see cref="GoBackAsync"/>.
/// </summary>
public sealed class NavigationService(IViewModelFactory viewModelFactory, WindowViewModelBase window) : INavigationService
{
    private readonly Stack<PageViewModelBase> _backStack = new();

    public Task NavigateToAsync<TViewModel>(bool clearBackStack = false, CancellationToken cancellationToken = default)
        where TViewModel : PageViewModelBase
    {
        TViewModel page = viewModelFactory.Create<TViewModel>();
        if (clearBackStack)
        {
            _backStack.Clear();
        }
        else if (window.CurrentPage is { } current && !ReferenceEquals(current, page))
        {
            // The current page is stacked only when the factory returns a different instance, so a
            // page resolved as a singleton is never pushed onto itself.
            _backStack.Push(current);
        }

        return window.NavigateToAsync(page, cancellationToken);
    }

    public async Task<bool> GoBackAsync(CancellationToken cancellationToken = default)
    {
        if (!_backStack.TryPop(out PageViewModelBase? previous))
        {
            return false;
        }

        await window.NavigateToAsync(previous, cancellationToken);
        return true;
    }
}
