/*
 * Maps view-model types to view types and builds a view by walking from the view-model's runtime
 * type up its base types to the first mapped one; the view is taken from DI or constructed with
 * DI-supplied arguments.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Creates, from DI, the view registered for a view-model's type (or the nearest base type).
/// </summary>
public sealed class ViewRegistry(IEnumerable<ViewRegistration> registrations, IServiceProvider services) : IViewRegistry
{
    /// <summary>
    /// When one view-model type is registered more than once, the last registration wins.
    /// </summary>
    private readonly Dictionary<Type, Type> _views = registrations
        .GroupBy(registration => registration.ViewModelType)
        .ToDictionary(group => group.Key, group => group.Last().ViewType);

    public Control CreateView(object viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        for (Type? type = viewModel.GetType(); type is not null; type = type.BaseType)
        {
            if (_views.TryGetValue(type, out Type? viewType))
            {
                var view = (Control)ActivatorUtilities.GetServiceOrCreateInstance(services, viewType);
                view.DataContext = viewModel;
                return view;
            }
        }

        throw new InvalidOperationException($"No view is registered for {viewModel.GetType().FullName}.");
    }
}
