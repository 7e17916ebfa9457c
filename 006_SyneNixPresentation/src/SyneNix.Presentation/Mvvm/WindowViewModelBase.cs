using CommunityToolkit.Mvvm.ComponentModel;

namespace SyneNix.Presentation.Mvvm;

/// <summary>
/// The window's view-model: holds the page on screen.
/// </summary>
public abstract partial class WindowViewModelBase : ViewModelBase
{
    [ObservableProperty]
    public partial PageViewModelBase? CurrentPage { get; private set; }

    /// <summary>
    /// Deactivates the page on screen, shows <paramref name="page"/>, initializes it the first time and activates it.
    /// </summary>
    public async Task NavigateToAsync(PageViewModelBase page, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The page already shown is neither deactivated nor activated again.
        if (ReferenceEquals(CurrentPage, page))
        {
            return;
        }

        // If deactivation throws, CurrentPage is left unchanged.
        if (CurrentPage is { } previous)
        {
            await previous.DeactivateAsync(cancellationToken);
        }

        // CurrentPage is set before initializing. If InitializeAsync throws, the page stays
        // current but is never activated.
        CurrentPage = page;
        if (!page.IsInitialized)
        {
            await page.InitializeAsync(cancellationToken);
        }

        await page.ActivateAsync(cancellationToken);
    }
}
