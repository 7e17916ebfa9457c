using System.Threading;
using System.Threading.Tasks;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Coordinates view transitions.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Navigates to a target page by view-model type.
    /// </summary>
    /// <typeparam name="TViewModel">
    /// Page view-model type.
    /// </typeparam>
    /// <param name="clearBackStack">
    /// Whether to discard navigation back stack before push/reset.
    /// </param>
    Task NavigateToAsync<TViewModel>(
        bool clearBackStack = false,
        CancellationToken cancellationToken = default)
        where TViewModel : PageViewModelBase;

    /// <summary>
    /// Attempts navigation to previous page.
    /// </summary>
    Task<bool> GoBackAsync(CancellationToken cancellationToken = default);
}
