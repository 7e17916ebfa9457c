using Microsoft.Extensions.DependencyInjection;

namespace SyneNix.Core.Composition;

/// <summary>
/// Точка композиции Core-слоя; регистраций пока нет.
/// </summary>
public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Returns the given collection unchanged so calls can still be chained.
    /// </summary>
    public static IServiceCollection AddCore(this IServiceCollection services) => services;
}
