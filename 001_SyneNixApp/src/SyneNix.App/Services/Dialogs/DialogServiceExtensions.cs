using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Dialogs;

/// <summary>The two-verb shape the old message-box callers use, as one line.</summary>
public static class DialogServiceExtensions
{
    /// <summary>
    /// Shows <paramref name="message"/> with an affirming button labelled
    /// <paramref name="confirmText"/> — the shape every old native confirm call had, as one line.
    /// </summary>
    public static async Task<bool> ConfirmAsync(this IDialogService dialogs,
        string title,
        string? message,
        string confirmText,
        bool isDanger = false,
        IReadOnlyList<string>? details = null)
    {
        // Passing null for Details would replace the record's empty default, so the coalesce keeps
        // Details non-null for the presenter.
        DialogResult result = await dialogs.ShowAsync(new DialogRequest
        {
            Title = title,
            Message = message,
            ConfirmText = confirmText,
            IsDanger = isDanger,
            Details = details ?? [],
        });
        // Only Confirmed survives, because this request sets no options, input or remember box.
        return result.Confirmed;
    }
}
