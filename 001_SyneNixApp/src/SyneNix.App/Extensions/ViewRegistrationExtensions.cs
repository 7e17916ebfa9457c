/*
 * Registers a page's view model, its view, and a singleton ViewRegistration that pairs the two
 * types.
 */
using System;
using Avalonia.Controls;
using SyneNix.Presentation.Mvvm;
using SyneNix.Presentation.Navigation;
using Microsoft.Extensions.DependencyInjection;

namespace SyneNix.App.Extensions;

public static class ViewRegistrationExtensions
{
    public static IServiceCollection AddPage<TView, TViewModel>(
        this IServiceCollection services,
        ServiceLifetime viewModelLifetime = ServiceLifetime.Transient)
        where TView : Control
        where TViewModel : PageViewModelBase
    {
        ArgumentNullException.ThrowIfNull(services);

        // The caller picks the view model's lifetime, transient by default; the view is always
        // transient, so each resolution yields a new control.
        services.Add(new ServiceDescriptor(typeof(TViewModel), typeof(TViewModel), viewModelLifetime));
        services.AddTransient<TView>();
        // Each call adds another singleton, so registering the same page twice adds a duplicate
        // pairing.
        services.AddSingleton(new ViewRegistration(typeof(TViewModel), typeof(TView)));

        return services;
    }
}
