/*
 * Acts as an Avalonia data template that claims only page view models and asks the injected view
 * registry to build their views; null data builds nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;

namespace SyneNix.App.Services.Di;

public sealed class DiViewLocator(IViewRegistry viewRegistry) : IDataTemplate
{
    private readonly IViewRegistry _viewRegistry = viewRegistry ?? throw new ArgumentNullException(nameof(viewRegistry));

    public bool Match(object? data)
        => data is PageViewModelBase;

    public Control? Build(object? data)
        => data is not null ? _viewRegistry.CreateView(data) : null;
}
