/*
 * Registers the launcher's infrastructure services in a Microsoft.Extensions.DependencyInjection
 * container, and offers a demo path that builds that container and resolves a bundle of services
 * from it. AddInfrastructure first reads option snapshots from an optional IConfiguration and
 * turns the HTTP and resource-startup snapshots into validated options. It then registers local
 * stores, security services, typed HTTP clients and game and launch services. Most external
 * clients go through AddLauncherHttpClient, which pairs ConfigureLauncherHttpClient (timeout and
 * User-Agent from the validated HTTP options) with the transient retry handler, and each concrete
 * client is then forwarded to its interface. CreateDemoServices calls the one-argument overload,
 * builds a validated provider and fills every member of LauncherServices from it.
 */
using System.Net.Http.Headers;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Appearance;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.CloudSaves;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Friends;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Localization;
using SyneNix.Core.Services.Minecraft;
using SyneNix.Core.Services.Downloads;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Notifications;
using SyneNix.Core.Services.Resources;
using SyneNix.Core.Services.Security;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Social;
using SyneNix.Core.Services.Tunnel;
using SyneNix.Core.Services.Updates;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Diagnostics;
using SyneNix.Infrastructure.Persistence.Accounts;
using SyneNix.Infrastructure.Persistence.Downloads;
using SyneNix.Infrastructure.Persistence.Localization;
using SyneNix.Infrastructure.Persistence.Java;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Mods;
using SyneNix.Infrastructure.Persistence.Resources;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.Infrastructure.Persistence.Servers;
using SyneNix.Infrastructure.Persistence.Settings;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Integrity;
using SyneNix.Infrastructure.Security.Manifest;
using SyneNix.Infrastructure.Security.Updates;
using SyneNix.Infrastructure.Services.Notifications;
using SyneNix.Infrastructure.Services.Resources;
using SyneNix.Infrastructure.Services.Http;
using SyneNix.Infrastructure.Services.External.AuthProviders;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaCatalog;
using SyneNix.Infrastructure.Services.External.CalbeTiaContent;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;
using SyneNix.Infrastructure.Services.External.MicrosoftAuth;
using SyneNix.Infrastructure.Services.Minecraft.Installers;
using SyneNix.Infrastructure.Services.Minecraft.Launching;
using SyneNix.Infrastructure.Services.Minecraft.Mods;
using SyneNix.Infrastructure.Services.Minecraft.Java;
using SyneNix.Infrastructure.Services.Minecraft.Servers;
using SyneNix.Infrastructure.Services.Minecraft.Versions;
using SyneNix.Infrastructure.Services.External.CalbeTiaTunnel;
using SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;
using SyneNix.Infrastructure.Services.External.LauncherUpdates;
using SyneNix.Platform.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace SyneNix.Infrastructure.Composition;

public static class CompositionRoot
{
    /// <summary>
    /// With a null configuration, the InfrastructureConfiguration readers below get no
    /// configuration and produce whatever values they return in that case.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
        => services.AddInfrastructure(configuration: null);

    /// <summary>
    /// Services resolve in any order whatever the registration order below. Order matters only
    /// where a TryAdd call checks for an earlier entry, or where several entries share a service
    /// type, as with IAuthProvider.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration? configuration)
    {
        // TryAdd leaves a host's existing logging registrations in place. Only when none exist do
        // loggers go through NullLoggerFactory and discard their output. Logger<> is registered as
        // an open generic, so any ILogger<T> dependency resolves through whichever ILoggerFactory
        // is present.
        services.TryAddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.TryAddSingleton(typeof(ILogger<>), typeof(Logger<>));

        // Each snapshot is read once, at registration time, and the Configure lambdas below copy
        // from these captured objects. Configuration values that change after this call are
        // therefore never seen by the options.
        var httpOptions = InfrastructureConfiguration.ReadHttpOptions(configuration);
        var resourceStartupOptions = InfrastructureConfiguration.ReadResourceStartupOptions(configuration);
        var resourceVerificationOptions = InfrastructureConfiguration.ReadResourceVerificationOptions(configuration);
        // This is registered as a plain instance, not through IOptions. The update package
        // verifier factory further down resolves LauncherUpdateVerificationOptions straight from
        // the container.
        services.AddSingleton(InfrastructureConfiguration.ReadUpdateVerificationOptions(configuration));
        var localizationValidationOptions = InfrastructureConfiguration.ReadLocalizationValidationOptions(configuration);

        // These Validate checks run when IOptions<LauncherHttpClientOptions>.Value is first read,
        // not at startup. That first read happens in ConfigureLauncherHttpClient as the first
        // typed client is created, and a failure throws OptionsValidationException with these
        // messages. For example, a Timeout of zero or a RetryJitterRatio of 1.5 fails, while zero
        // retry attempts and zero delays pass.
        services.AddOptions<LauncherHttpClientOptions>()
            .Configure(options =>
            {
                options.UserAgent = httpOptions.UserAgent;
                options.Timeout = httpOptions.Timeout;
                options.MaxRetryAttempts = httpOptions.MaxRetryAttempts;
                options.InitialRetryDelay = httpOptions.InitialRetryDelay;
                options.MaxRetryDelay = httpOptions.MaxRetryDelay;
                options.RetryJitterRatio = httpOptions.RetryJitterRatio;
            })
            .Validate(options => options.Timeout > TimeSpan.Zero, "HTTP timeout must be positive.")
            .Validate(options => options.MaxRetryAttempts >= 0, "HTTP retry attempts cannot be negative.")
            .Validate(options => options.InitialRetryDelay >= TimeSpan.Zero, "Initial HTTP retry delay cannot be negative.")
            .Validate(options => options.MaxRetryDelay >= TimeSpan.Zero, "Max HTTP retry delay cannot be negative.")
            .Validate(options => options.RetryJitterRatio is >= 0 and <= 1, "HTTP retry jitter ratio must be between 0 and 1.");

        // Validation is lazy here too: a blank or whitespace LauncherVersion, or a StopTimeout of
        // zero, throws when these options are first read.
        services.AddOptions<ResourceStartupOptions>()
            .Configure(options =>
            {
                options.LauncherVersion = resourceStartupOptions.LauncherVersion;
                options.EnableRemoteRefresh = resourceStartupOptions.EnableRemoteRefresh;
                options.StopTimeout = resourceStartupOptions.StopTimeout;
            })
            .Validate(options => !string.IsNullOrWhiteSpace(options.LauncherVersion), "Launcher version is required for remote resources.")
            .Validate(options => options.StopTimeout > TimeSpan.Zero, "Resource startup stop timeout must be positive.");

        // Local storage
        services.AddSingleton<AppPaths>();
        services.AddSingleton<IAppDiagnosticsService, JsonAppDiagnosticsService>();
        // The factory hands SupportReportService only the shared AppPaths singleton.
        services.AddSingleton<ISupportReportService>(provider =>
            new SupportReportService(provider.GetRequiredService<AppPaths>()));
        services.AddSingleton<IResourceUpdateDiagnosticsService, JsonResourceUpdateDiagnosticsService>();
        services.AddSingleton<JsonSettingsService>();
        services.AddSingleton<FileSecretStore>();
        // TryAdd lets a host that registered its own PlatformSecretStore before this call keep it.
        // FileSecretStore has no such check.
        services.TryAddSingleton<PlatformSecretStore>();

        // Both stores are resolved as their concrete singletons and handed to CompositeSecretStore
        // with the platform store first. The per-name predicate is true for every name on Windows.
        // On other systems it is false for names that JsonAuthSessionStore.IsSignInSecret reports,
        // and true otherwise.
        services.AddSingleton<ISecretStore>(sp =>
        {
            var preferredStore = sp.GetRequiredService<PlatformSecretStore>();
            var fallbackStore = sp.GetRequiredService<FileSecretStore>();

            return new CompositeSecretStore(
                preferredStore,
                fallbackStore,
                name => OperatingSystem.IsWindows() || !JsonAuthSessionStore.IsSignInSecret(name));
        });

        // JsonSettingsService is registered by its concrete type, so the only ISettingsService is
        // this SecureSettingsService, which combines it with the composite secret store.
        services.AddSingleton<ISettingsService>(sp => new SecureSettingsService(
            sp.GetRequiredService<JsonSettingsService>(),
            sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<IAccountStore, JsonAccountStore>();
        // The notification service is passed as a lookup delegate rather than an instance, so it
        // is resolved only when the session store invokes it. GetService returns null instead of
        // throwing if nothing is registered.
        services.AddSingleton<IAuthSessionStore>(sp => new JsonAuthSessionStore(
            sp.GetRequiredService<AppPaths>(),
            sp.GetRequiredService<ISecretStore>(),
            notifications: () => sp.GetService<INotificationService>()));
        services.AddSingleton<IAccountLaunchSettingsStore, JsonAccountLaunchSettingsStore>();
        services.AddSingleton<IManagedJavaStore, JsonManagedJavaStore>();
        services.AddSingleton<IModGroupStore, JsonModGroupStore>();
        services.AddSingleton<INotificationService, JsonNotificationService>();
        services.AddSingleton<IFavoriteServerStore, JsonFavoriteServerStore>();
        services.AddSingleton<IDownloadQueueService, JsonDownloadQueueService>();
        services.AddSingleton<IInstanceManagerService, JsonInstanceManagerService>();
        services.AddSingleton<ILocalizationService, JsonLocalizationService>();
        // Both TryAdd registrations here return the captured snapshots, so a caller that
        // pre-registers its own resource verification or localization validation options keeps
        // them.
        services.TryAddSingleton<ResourcePackVerificationOptions>(_ => resourceVerificationOptions);
        services.TryAddSingleton<LocalizationPackValidationOptions>(_ => localizationValidationOptions);
        services.AddSingleton<ILocalizationPackValidator, LocalizationPackValidator>();
        services.AddSingleton<ILocalizationRuntimeService, JsonLocalizationRuntimeService>();
        services.AddSingleton<IResourcePackVerifier, ResourcePackVerifier>();
        services.AddSingleton<IResourcePackCache, FileResourcePackCache>();
        services.AddSingleton<IResourceManifestCache, FileResourceManifestCache>();
        services.AddSingleton<IResourcePackApplier, LocalizationResourcePackApplier>();
        services.AddSingleton<IRemoteResourceOrchestrator, RemoteResourceOrchestrator>();
        // TryAddEnumerable adds the hosted service only if this exact implementation is not
        // already registered, so calling AddInfrastructure twice still registers it once. The
        // plain AddSingleton calls around it would be appended again, and for single resolution
        // the last one wins.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, RemoteResourceStartupHostedService>());

        // Security / verification
        services.AddSingleton<IIntegrityService, Sha256IntegrityService>();
        services.AddSingleton<IClientIntegrityReporter, ClientIntegrityReporter>();
        services.AddSingleton<ILauncherManifestVerifier, RsaLauncherManifestVerifier>();
        services.AddSingleton<ILauncherUpdatePackageVerifier>(sp =>
            new LauncherUpdatePackageVerifier(
                sp.GetRequiredService<LauncherUpdateVerificationOptions>()));
        // The state store is registered by its concrete type as one singleton, and the same
        // instance is handed to LauncherSelfUpdate through its named state argument.
        services.AddSingleton<LauncherUpdateStateStore>(sp =>
            new LauncherUpdateStateStore(sp.GetRequiredService<AppPaths>()));
        services.AddSingleton<ILaunchGate, LaunchGate>();
        services.AddSingleton<ILauncherUpdateApplier, LauncherUpdateApplier>();
        // The factory passes explicit arguments. ILauncherUpdateService is registered as
        // transient, so the instance resolved here stays with this singleton for the container's
        // lifetime.
        services.AddSingleton<ILauncherSelfUpdate>(provider => new LauncherSelfUpdate(
            provider.GetRequiredService<ILauncherUpdateService>(),
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<ILauncherUpdateApplier>(),
            provider.GetRequiredService<ILogger<LauncherSelfUpdate>>(),
            state: provider.GetRequiredService<LauncherUpdateStateStore>()));

        // Realtime social services.
        services.AddSingleton<IFriendsPresenceService, WebSocketFriendPresenceService>();

        // Common HTTP stack: bounded resilience is applied to the typed external-service clients.
        services.AddTransient<ResilientHttpMessageHandler>();
        ResponseLimits.AddResponseLimits(services);

        // Canonical CalbeTia services and typed external HTTP clients
        AddLauncherHttpClient<SettingsFtApiClient>(services);
        // AddHttpClient<T> registers the concrete client as transient, with an HttpClient from
        // IHttpClientFactory. Forwarding the interface to the concrete type makes interface
        // consumers receive that configured client rather than a separately constructed one. The
        // same pairing repeats for the clients below.
        services.AddTransient<IFtApiClient>(sp => sp.GetRequiredService<SettingsFtApiClient>());
        // Four IAuthProvider implementations are registered. GetServices<IAuthProvider> returns
        // all of them in this order, while a single GetRequiredService<IAuthProvider> would return
        // only the last.
        services.AddTransient<IAuthProvider, FtAuthProvider>();
        services.AddTransient<IAuthProvider, OfflineDevAuthProvider>();
        services.AddTransient<IAuthProvider, MicrosoftAuthProvider>();
        services.AddTransient<IAuthProvider, ExternalLauncherProfileAuthProvider>();
        AddLauncherHttpClient<HttpLauncherManifestService>(services);
        services.AddTransient<ILauncherManifestService>(sp => sp.GetRequiredService<HttpLauncherManifestService>());
        AddLauncherHttpClient<HttpRemoteResourceManifestService>(services);
        services.AddTransient<IRemoteResourceManifestService>(sp => sp.GetRequiredService<HttpRemoteResourceManifestService>());
        AddLauncherHttpClient<HttpResourcePackDownloader>(services);
        services.AddTransient<IResourcePackDownloader>(sp => sp.GetRequiredService<HttpResourcePackDownloader>());

        AddLauncherHttpClient<HttpCatalogService>(services);
        services.AddTransient<ICatalogService>(sp => sp.GetRequiredService<HttpCatalogService>());

        // TryAdd checks only the registrations present at this moment. An IAccessTokenProvider
        // added before AddInfrastructure is kept, and one added afterwards is appended and wins
        // for single resolution.
        services.TryAddSingleton<IAccessTokenProvider, AnonymousAccessTokenProvider>();

        AddLauncherHttpClient<ContentInstallService>(services);
        services.AddTransient<IContentInstallService>(sp => sp.GetRequiredService<ContentInstallService>());
        AddLauncherHttpClient<HttpFtMinecraftSessionService>(services);
        services.AddTransient<IFtMinecraftSessionService>(sp => sp.GetRequiredService<HttpFtMinecraftSessionService>());
        // These services take no typed HttpClient and are created fresh on each resolution.
        services.AddTransient<GameLaunchPipeline>();
        services.AddTransient<BuildDiagnostics>();
        services.AddTransient<IInstanceBackupService, InstanceBackupService>();
        services.AddTransient<IServerConnectService, ServerConnectService>();
        services.AddTransient<IInstanceLaunchService, InstanceLaunchService>();
        AddLauncherHttpClient<HttpPlayerAppearanceService>(services);
        services.AddTransient<IPlayerAppearanceService>(sp => sp.GetRequiredService<HttpPlayerAppearanceService>());
        AddLauncherHttpClient<HttpFriendsService>(services);
        services.AddTransient<IFriendsService>(sp => sp.GetRequiredService<HttpFriendsService>());
        // The interface for HttpSocialService is forwarded further down, alongside the
        // join-attestation and world-session clients. Registration order does not affect
        // resolution.
        AddLauncherHttpClient<HttpSocialService>(services);
        AddLauncherHttpClient<CrashReportService>(services);
        services.AddTransient<ICrashReportService>(sp => sp.GetRequiredService<CrashReportService>());
        AddLauncherHttpClient<HttpJoinAttestationClient>(services);
        AddLauncherHttpClient<HttpWorldSessionsClient>(services);
        // Cloud saves bypass AddLauncherHttpClient, so this client gets the shared timeout and
        // User-Agent but no ResilientHttpMessageHandler.
        services.AddHttpClient<HttpCloudSavesClient>((provider, httpClient) =>
        {
            // The shared configuration runs first so that the 15-minute timeout assigned next
            // overwrites the options timeout. Swapping the two would leave the shorter value.
            ConfigureLauncherHttpClient(provider, httpClient);

            // Cloud save ZIP transfers get a longer timeout than the other launcher clients.
            httpClient.Timeout = TimeSpan.FromMinutes(15);
        });

        services.AddTransient<ICloudSavesClient>(sp => sp.GetRequiredService<HttpCloudSavesClient>());
        services.AddTransient<IServerLaunchPreparer, ServerLaunchPreparer>();
        services.AddTransient<IWorldSessionsClient>(sp => sp.GetRequiredService<HttpWorldSessionsClient>());
        services.AddTransient<IJoinAttestationClient>(sp => sp.GetRequiredService<HttpJoinAttestationClient>());
        AddLauncherHttpClient<SharedBuildPackager>(services);
        services.AddTransient<ISharedBuildPackager>(sp => sp.GetRequiredService<SharedBuildPackager>());
        services.AddTransient<ISocialService>(sp => sp.GetRequiredService<HttpSocialService>());

        // Minecraft / build services
        AddLauncherHttpClient<MojangGameVersionService>(services);
        services.AddTransient<IGameVersionService>(sp => sp.GetRequiredService<MojangGameVersionService>());
        AddLauncherHttpClient<HttpModpackService>(services);
        services.AddTransient<IModpackService>(sp => sp.GetRequiredService<HttpModpackService>());
        AddLauncherHttpClient<ProductionModBrowserService>(services);
        services.AddTransient<IModBrowserService>(sp => sp.GetRequiredService<ProductionModBrowserService>());
        AddLauncherHttpClient<ModrinthDetailsService>(services);
        services.AddTransient<IModDetailsService>(sp => sp.GetRequiredService<ModrinthDetailsService>());
        AddLauncherHttpClient<ModDependencyResolverService>(services);
        services.AddTransient<IModDependencyResolverService>(sp => sp.GetRequiredService<ModDependencyResolverService>());
        AddLauncherHttpClient<JavaRuntimeCatalogService>(services);
        services.AddTransient<IJavaRuntimeCatalogService>(sp => sp.GetRequiredService<JavaRuntimeCatalogService>());
        AddLauncherHttpClient<JavaRuntimeInstallService>(services);
        services.AddTransient<IJavaRuntimeInstallService>(sp => sp.GetRequiredService<JavaRuntimeInstallService>());

        AddLauncherHttpClient<MinecraftInstallService>(services);
        services.AddTransient<IMinecraftInstallService>(sp => sp.GetRequiredService<MinecraftInstallService>());

        AddLauncherHttpClient<ClientLoaderInstallService>(services);
        services.AddTransient<IClientLoaderInstallService>(sp => sp.GetRequiredService<ClientLoaderInstallService>());

        AddLauncherHttpClient<OfficialServerJarProviderService>(services);
        services.AddTransient<IServerJarProviderService>(sp => sp.GetRequiredService<OfficialServerJarProviderService>());

        // Networking
        AddLauncherHttpClient<FtTunnelService>(services);
        services.AddTransient<ITunnelService>(sp => sp.GetRequiredService<FtTunnelService>());

        // Launcher updates
        AddLauncherHttpClient<HttpPasteService>(services);
        services.AddTransient<IPasteService>(sp => sp.GetRequiredService<HttpPasteService>());
        // Each of these singletons keeps one shared instance for the container's lifetime. State
        // held by the local server service, the backup service and the running-game registry is
        // therefore common to all consumers.
        services.AddSingleton<IJavaResolver, DefaultJavaResolver>();
        services.AddSingleton<ILocalServerService, LocalServerProcessService>();
        services.AddSingleton<LocalServerBackupService>();
        services.AddSingleton<IRunningGameRegistry, RunningGameRegistry>();
        services.AddSingleton<DefaultGameLaunchService>();
        // DefaultGameLaunchService is registered by its concrete type and wrapped here, so every
        // IGameLaunchService consumer gets TrackedGameLaunchService. The wrapper also receives the
        // instance manager.
        services.AddSingleton<IGameLaunchService>(sp => new TrackedGameLaunchService(
            sp.GetRequiredService<DefaultGameLaunchService>(),
            sp.GetRequiredService<IInstanceManagerService>()));

        AddLauncherHttpClient<HttpLauncherUpdateService>(services);
        services.AddTransient<ILauncherUpdateService>(sp => sp.GetRequiredService<HttpLauncherUpdateService>());

        // The same collection is returned so that calls can be chained, as CreateDemoServices
        // does.
        return services;
    }

    /// <summary>
    /// AddHttpMessageHandler resolves a new ResilientHttpMessageHandler from the container each
    /// time the factory builds a handler pipeline, which is why that handler is registered as
    /// transient above. Returning the builder lets a caller add further configuration to one
    /// client.
    /// </summary>
    private static IHttpClientBuilder AddLauncherHttpClient<TClient>(IServiceCollection services)
        where TClient : class
        => services.AddHttpClient<TClient>(ConfigureLauncherHttpClient).AddHttpMessageHandler<ResilientHttpMessageHandler>();

    /// <summary>
    /// This runs for each HttpClient the factory hands to a launcher typed client, including the
    /// cloud saves client before its timeout override.
    /// </summary>
    private static void ConfigureLauncherHttpClient(IServiceProvider serviceProvider, HttpClient httpClient)
    {
        // Reading Value here triggers the LauncherHttpClientOptions validation on first use, so
        // invalid HTTP options fail client creation rather than registration.
        var options = serviceProvider.GetRequiredService<IOptions<LauncherHttpClientOptions>>().Value;
        httpClient.Timeout = options.Timeout;
        // The header is cleared before adding so that exactly one configured product entry is
        // sent. ProductInfoHeaderValue.Parse accepts a single value such as "Name/1.0" and throws
        // FormatException on a malformed string.
        httpClient.DefaultRequestHeaders.UserAgent.Clear();
        httpClient.DefaultRequestHeaders.UserAgent.Add(ProductInfoHeaderValue.Parse(options.UserAgent));
    }

    // Useful for quick smoke tests or a minimal console demo.
    public static LauncherServices CreateDemoServices()
    {
        // No IConfiguration is supplied, so all options come from what the readers return without
        // configuration. ValidateOnBuild checks at build time that each registration's
        // dependencies can be resolved, and throws an AggregateException otherwise. ValidateScopes
        // rejects scoped services resolved from the root provider. No host runs here, so
        // RemoteResourceStartupHostedService is registered but never started.
        var sp = new ServiceCollection()
            .AddInfrastructure()
            .BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateOnBuild = true,
                ValidateScopes = true
            });

        // Each property is resolved immediately. Singletons are created and shared, while each
        // transient client resolved here becomes one instance held by the returned object.
        // AuthProviders materializes all four providers in registration order, and ServiceProvider
        // keeps the container so callers can resolve anything not listed.
        return new LauncherServices
        {
            ServiceProvider = sp,
            Paths = sp.GetRequiredService<AppPaths>(),
            Settings = sp.GetRequiredService<ISettingsService>(),
            AccountStore = sp.GetRequiredService<IAccountStore>(),
            AuthSessions = sp.GetRequiredService<IAuthSessionStore>(),
            AccountLaunchSettings = sp.GetRequiredService<IAccountLaunchSettingsStore>(),
            FtApi = sp.GetRequiredService<IFtApiClient>(),
            LauncherManifest = sp.GetRequiredService<ILauncherManifestService>(),
            AuthProviders = sp.GetServices<IAuthProvider>().ToList(),
            Catalog = sp.GetRequiredService<ICatalogService>(),
            Friends = sp.GetRequiredService<IFriendsService>(),
            Versions = sp.GetRequiredService<IGameVersionService>(),
            Modpacks = sp.GetRequiredService<IModpackService>(),
            Integrity = sp.GetRequiredService<IIntegrityService>(),
            IntegrityReporter = sp.GetRequiredService<IClientIntegrityReporter>(),
            ModBrowser = sp.GetRequiredService<IModBrowserService>(),
            ModGroups = sp.GetRequiredService<IModGroupStore>(),
            LocalServers = sp.GetRequiredService<ILocalServerService>(),
            ServerJarProvider = sp.GetRequiredService<IServerJarProviderService>(),
            JavaResolver = sp.GetRequiredService<IJavaResolver>(),
            JavaRuntimeCatalog = sp.GetRequiredService<IJavaRuntimeCatalogService>(),
            JavaRuntimeInstaller = sp.GetRequiredService<IJavaRuntimeInstallService>(),
            ManagedJavaStore = sp.GetRequiredService<IManagedJavaStore>(),
            GameLaunch = sp.GetRequiredService<IGameLaunchService>(),
            DownloadQueue = sp.GetRequiredService<IDownloadQueueService>(),
            Updates = sp.GetRequiredService<ILauncherUpdateService>(),
            Paste = sp.GetRequiredService<IPasteService>(),
            MinecraftInstaller = sp.GetRequiredService<IMinecraftInstallService>(),
            InstanceManager = sp.GetRequiredService<IInstanceManagerService>(),
            SecretStore = sp.GetRequiredService<ISecretStore>(),
            ManifestVerifier = sp.GetRequiredService<ILauncherManifestVerifier>(),
            Tunnel = sp.GetRequiredService<ITunnelService>(),
            Localization = sp.GetRequiredService<ILocalizationService>(),
            LoaderInstaller = sp.GetRequiredService<IClientLoaderInstallService>(),
            ModDependencyResolver = sp.GetRequiredService<IModDependencyResolverService>(),
            FriendsPresence = sp.GetRequiredService<IFriendsPresenceService>(),
            UpdateApplier = sp.GetRequiredService<ILauncherUpdateApplier>()
        };
    }
}
