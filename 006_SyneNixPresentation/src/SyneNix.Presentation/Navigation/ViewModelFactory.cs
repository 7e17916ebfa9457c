using Microsoft.Extensions.DependencyInjection;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Creates view-models from DI, with the lifetime each was registered with.
/// </summary>
public sealed class ViewModelFactory(IServiceProvider services) : IViewModelFactory
{
    /// <summary>
    /// GetRequiredService throws InvalidOperationException for an unregistered type. A singleton
    /// comes back as the same instance every time, a transient as a new one.
    /// </summary>
    public TViewModel Create<TViewModel>() where TViewModel : ViewModelBase
        => services.GetRequiredService<TViewModel>();

    public ViewModelBase Create(Type viewModelType)
        => (ViewModelBase)services.GetRequiredService(viewModelType);
}
