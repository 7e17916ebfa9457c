using CommunityToolkit.Mvvm.ComponentModel;

namespace SyneNix.Presentation.Mvvm;

/// <summary>
/// A page shown by the window: initialized once, activated each time it is shown, deactivated when left.
/// </summary>
public abstract partial class PageViewModelBase : ViewModelBase
{
    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsInitialized { get; protected set; }

    /// <summary>
    /// An override must set IsInitialized or call this base. Otherwise NavigateToAsync initializes
    /// the page again on every visit.
    /// </summary>
    public virtual Task InitializeAsync(CancellationToken cancellationToken)
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public virtual Task ActivateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public virtual Task DeactivateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Runs an action with <see cref="ViewModelBase.IsBusy"/> set; a failure is shown in
    /// <see cref="ViewModelBase.ErrorMessage"/> and rethrown.
    /// </summary>
    protected async Task RunBusyAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        IsBusy = true;
        // A previous error is cleared before the new run.
        ErrorMessage = null;
        try
        {
            await action(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            ErrorMessage = exception.Message;
            throw;
        }
        finally
        {
            // IsBusy is a flag, not a count, so with overlapping runs the first to finish clears
            // it.
            IsBusy = false;
        }
    }
}
