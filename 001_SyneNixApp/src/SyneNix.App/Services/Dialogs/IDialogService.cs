/*
 * Declares a service that shows a dialog request asynchronously and returns its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.Dialogs;

public interface IDialogService
{
    Task<DialogResult> ShowAsync(DialogRequest request, CancellationToken cancellationToken = default);
}
