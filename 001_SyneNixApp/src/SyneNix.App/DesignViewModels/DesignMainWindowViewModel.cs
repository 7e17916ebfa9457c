/*
 * Design-time main window model that opens on the sample main page, discarding the navigation
 * task.
 */
using SyneNix.App.DesignViewModels.Pages;
using SyneNix.App.ViewModels;

namespace SyneNix.App.DesignViewModels;

public sealed class DesignMainWindowViewModel : MainWindowViewModel
{
    public DesignMainWindowViewModel()
    {
        _ = NavigateToAsync(new DesignMainPageViewModel());
    }
}
