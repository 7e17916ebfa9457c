/*
 * Design-time welcome page model; adds nothing to its base class.
 */
using SyneNix.App.ViewModels.Pages;

namespace SyneNix.App.DesignViewModels.Pages;

public class DesignWelcomePageViewModel : WelcomePageViewModel
{
}
