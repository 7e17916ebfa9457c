/*
 * Bundles the launcher's settings, storage paths, account, catalog, mod, Java, instance, server,
 * download, update, tunnel, security and localization services into one object. Each property
 * except ServiceProvider is required and init-only, so the composition code must set every one of
 * them in a single object initializer. After that the set cannot be reassigned.
 */
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Friends;
using SyneNix.Core.Services.Downloads;
using SyneNix.Core.Services.Minecraft;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Java;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Localization;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Security;
using SyneNix.Core.Services.Tunnel;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using System.Collections.Generic;
using System;

namespace SyneNix.Infrastructure.Composition;

/// <summary>
/// Leaving out any required member in the object initializer is a compile error, so a new service
/// added here must also be supplied wherever this type is built.
/// </summary>
public sealed class LauncherServices
{
    /// <summary>Root provider owning singletons; dispose on shutdown.</summary>
    public IServiceProvider? ServiceProvider { get; init; }
    /// <summary>
    /// Paths is exposed beside the services so callers can reach the same directories the services
    /// were built with.
    /// </summary>
    public required AppPaths Paths { get; init; }
    public required ISettingsService Settings { get; init; }
    public required IAccountStore AccountStore { get; init; }
    public required IAuthSessionStore AuthSessions { get; init; }
    public required IAccountLaunchSettingsStore AccountLaunchSettings { get; init; }
    /// <summary>
    /// Unlike the other members, this holds several providers at once, as a read-only list.
    /// </summary>
    public required IReadOnlyList<IAuthProvider> AuthProviders { get; init; }
    public required ICatalogService Catalog { get; init; }
    public required IFriendsService Friends { get; init; }
    public required IGameVersionService Versions { get; init; }
    public required IModpackService Modpacks { get; init; }
    public required IIntegrityService Integrity { get; init; }
    public required IClientIntegrityReporter IntegrityReporter { get; init; }
    public required IFtApiClient FtApi { get; init; }
    public required ILauncherManifestService LauncherManifest { get; init; }
    public required IModBrowserService ModBrowser { get; init; }
    public required IModGroupStore ModGroups { get; init; }
    public required ILocalServerService LocalServers { get; init; }
    public required IServerJarProviderService ServerJarProvider { get; init; }
    public required IJavaResolver JavaResolver { get; init; }
    public required IJavaRuntimeCatalogService JavaRuntimeCatalog { get; init; }
    public required IJavaRuntimeInstallService JavaRuntimeInstaller { get; init; }
    public required IManagedJavaStore ManagedJavaStore { get; init; }
    public required IGameLaunchService GameLaunch { get; init; }
    public required IDownloadQueueService DownloadQueue { get; init; }
    public required ILauncherUpdateService Updates { get; init; }
    public required IPasteService Paste { get; init; }
    public required IMinecraftInstallService MinecraftInstaller { get; init; }
    public required IInstanceManagerService InstanceManager { get; init; }
    public required ISecretStore SecretStore { get; init; }
    public required ILauncherManifestVerifier ManifestVerifier { get; init; }
    public required ITunnelService Tunnel { get; init; }
    public required ILocalizationService Localization { get; init; }
    public required IClientLoaderInstallService LoaderInstaller { get; init; }
    public required IModDependencyResolverService ModDependencyResolver { get; init; }
    public required IFriendsPresenceService FriendsPresence { get; init; }
    public required ILauncherUpdateApplier UpdateApplier { get; init; }
}
