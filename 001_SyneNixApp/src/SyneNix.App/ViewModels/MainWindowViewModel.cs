/*
 * View model for the main window, holding appearance state and a dialog service that are set once
 * at construction and then read-only.
 */
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Theming;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels;

public class MainWindowViewModel : WindowViewModelBase
{
    public MainWindowViewModel(AppearanceState appearance, DialogService? dialogs = null)
    {
        Appearance = appearance;
        Dialogs = dialogs ?? new DialogService();
    }

    /// <summary>
    /// Parameterless constructor for subclasses, which creates its own default appearance and
    /// dialog instances.
    /// </summary>
    protected MainWindowViewModel()
    {
        Appearance = new AppearanceState();
        Dialogs = new DialogService();
    }

    public AppearanceState Appearance { get; }

    public DialogService Dialogs { get; }
}
