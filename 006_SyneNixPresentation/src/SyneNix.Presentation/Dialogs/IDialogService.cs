using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.Presentation.Dialogs;

/// <summary>
/// Presents modal user dialogs/messages.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Shows a dialog and returns user response.
    /// </summary>
    /// <param name="request">
    /// Dialog content and options.
    /// </param>
    Task<DialogResult> ShowAsync(
        DialogRequest request,
        CancellationToken cancellationToken);
}
