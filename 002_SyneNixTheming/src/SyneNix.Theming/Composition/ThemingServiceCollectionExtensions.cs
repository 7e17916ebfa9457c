/*
 * Registers the theming services as singletons. Each TryAdd call keeps any registration already
 * present for that service type, so a host can supply its own rules, verifier or runtime before
 * calling AddTheming.
 */
using SyneNix.Core.Services.Resources;
using SyneNix.Theming.Avalonia;
using SyneNix.Theming.Models;
using SyneNix.Theming.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyneNix.Theming.Composition;

public static class ThemingServiceCollectionExtensions
{
    public static IServiceCollection AddTheming(this IServiceCollection services)
    {
        services.TryAddSingleton(_ => new ThemePackValidationRules());
        services.TryAddSingleton<IThemePackSignatureVerifier, RsaThemePackSignatureVerifier>();
        services.TryAddSingleton<IThemePackValidator, ThemePackValidator>();
        services.TryAddSingleton<IThemeResourceDictionaryBuilder, ThemeResourceDictionaryBuilder>();
        services.TryAddSingleton<IThemeRuntimeService, AvaloniaThemeRuntimeService>();
        // TryAddEnumerable adds this applier next to other IResourcePackApplier implementations
        // and skips it only if the same implementation is already registered.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IResourcePackApplier, ThemeResourcePackApplier>());
        return services;
    }
}
