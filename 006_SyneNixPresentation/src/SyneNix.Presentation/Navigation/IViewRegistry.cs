using Avalonia.Controls;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Maps view-model instances to UI views.
/// </summary>
public interface IViewRegistry
{
    /// <summary>
    /// Creates a view for an existing view-model instance.
    /// </summary>
    Control CreateView(object viewModel);
}
