using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyneNix.App.ViewModels.Components.Dialogs;

namespace SyneNix.App.Views.Components.Dialogs;

/// <summary>
/// Overlay host that listens to <see cref="DialogViewModel"/> and produces
/// the modal surface. Focus policy:
///
/// - Input dialogs: focus text box, select existing content.
/// - Danger-confirm dialogs: focus Cancel by default.
/// - Otherwise: focus the primary action button.
/// </summary>
public partial class DialogHost : UserControl
{
    public DialogHost()
    {
        InitializeComponent();
        // Runs on every context swap, so each newly shown dialog gets its own initial focus.
        DataContextChanged += (_, _) => FocusFirst();
    }

    private void FocusFirst()
    {
        // A null or non-dialog context leaves focus where it is.
        if (DataContext is not DialogViewModel dialog)
        {
            return;
        }

        // Defer focus until the panel has rendered, otherwise the
        // first focus request is dropped.
        Dispatcher.UIThread.Post(() =>
        {
            // Input takes precedence over danger, so a danger dialog with a text box still focuses
            // the box rather than Cancel.
            if (dialog.HasInput)
            {
                DialogInput.Focus();
                DialogInput.SelectAll();
            }
            else if (dialog.IsDanger)
            {
                DialogCancelButton.Focus();
            }
            else
            {
                DialogConfirmButton.Focus();
            }
        }, DispatcherPriority.Loaded);
    }
}
