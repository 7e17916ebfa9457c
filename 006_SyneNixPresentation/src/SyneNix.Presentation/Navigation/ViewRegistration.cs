namespace SyneNix.Presentation.Navigation;

/// <summary>
/// Pairs a page view-model type with the view that shows it.
/// </summary>
public sealed record ViewRegistration(Type ViewModelType, Type ViewType);
