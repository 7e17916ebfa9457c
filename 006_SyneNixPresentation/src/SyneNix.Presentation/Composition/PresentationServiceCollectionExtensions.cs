using SyneNix.Presentation.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace SyneNix.Presentation.Composition;

/// <summary>
/// Registers presentation-layer services into DI.
/// </summary>
public static class PresentationServiceCollectionExtensions
{
    /// <summary>
    /// Adds navigation/view registration infrastructure.
    /// </summary>
    /// <param name="services">
    /// DI service collection.
    /// </param>
    public static IServiceCollection AddPresentation(this IServiceCollection services)
    {
        // Singletons: each resolves to one instance shared by every consumer for the container's
        // lifetime.
        services.AddSingleton<IViewRegistry, ViewRegistry>();
        services.AddSingleton<IViewModelFactory, ViewModelFactory>();
        services.AddSingleton<INavigationService, NavigationService>();

        // Returned so registrations can be chained.
        return services;
    }
}
