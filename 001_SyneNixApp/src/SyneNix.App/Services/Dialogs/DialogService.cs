using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.ViewModels.Components.Dialogs;

namespace SyneNix.App.Services.Dialogs;

/// <summary>
/// Displays one modal at a time. A new request waits for the current one to close,
/// while the current request can also be cancelled externally.
/// </summary>
public sealed partial class DialogService : ObservableObject, IDialogService
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    [ObservableProperty]
    public partial DialogViewModel? Current { get; private set; }

    public async Task<DialogResult> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Waiting here queues callers so only one dialog is Current at a time; cancelling while
        // queued throws before any dialog shows.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var dialog = new DialogViewModel(request);
            Current = dialog;
            // Cancelling after the dialog is shown goes through its cancel command, so the result
            // still comes from the dialog's own completion.
            await using var registration = cancellationToken.Register(() => dialog.CancelCommand.Execute(null));
            return await dialog.Completion;
        }
        finally
        {
            // Cleared before release so the next queued request never sees the previous dialog.
            Current = null;
            _gate.Release();
        }
    }
}

public sealed record DialogOption(
    string Id,
    string Title,
    string? Description = null,
    string? DisabledReason = null,
    bool IsDanger = false,
    string? ConfirmText = null);

public sealed record DialogCheck(
    string Id,
    string Title,
    string? Description = null,
    string? DisabledReason = null,
    bool IsChecked = true);
