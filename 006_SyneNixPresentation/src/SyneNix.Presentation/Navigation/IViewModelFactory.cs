using System;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Creates view-models by type.
/// </summary>
public interface IViewModelFactory
{
    /// <summary>
    /// Creates a view-model instance by generic type.
    /// </summary>
    TViewModel Create<TViewModel>() where TViewModel : ViewModelBase;

    /// <summary>
    /// Creates a view-model instance by runtime type.
    /// </summary>
    ViewModelBase Create(Type viewModelType);
}
