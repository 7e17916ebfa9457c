/*
 * Shows a loading state for design previews with a fixed message.
 */
using SyneNix.App.ViewModels.Components.States;
namespace SyneNix.App.DesignViewModels.Components.States;
public class DesignLoadingStateViewModel:LoadingStateViewModel { public DesignLoadingStateViewModel() { Message = "Loading..."; } }
