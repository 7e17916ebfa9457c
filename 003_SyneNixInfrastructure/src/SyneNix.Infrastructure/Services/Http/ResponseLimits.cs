using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SyneNix.Infrastructure.Services.Http;

/// <summary>Puts <see cref="ResponseLimitHandler"/> into every client made by IHttpClientFactory.</summary>
public static class ResponseLimits
{
    public static IServiceCollection AddResponseLimits(this IServiceCollection services)
    {
        // Transient, because IHttpClientFactory needs a new handler instance for every pipeline it
        // builds.
        services.TryAddTransient<ResponseLimitHandler>();
        // Clients that never set LimitOption are unaffected by this handler.
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<ResponseLimitHandler>());
        return services;
    }
}
