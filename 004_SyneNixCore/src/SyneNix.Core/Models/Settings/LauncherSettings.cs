/*
 * Holds the launcher's whole configuration as one immutable value: endpoints, directories, Java
 * and memory options, launch behavior, integrity and privacy switches, appearance, provider keys,
 * updates, tunnel and storage limits. Each property is init-only and has an inline default, so an
 * instance built with no initializers already carries the full default set. Settings are changed
 * by making a copy with a with expression, never by mutating an existing instance. Because this is
 * a record, two instances are equal only when every property matches, so an edited copy can be
 * compared against the stored one.
 */
namespace SyneNix.Core.Models.Settings;

/// <summary>
/// Being sealed, no derived record can add properties, so with-copies and equality always cover
/// exactly the properties declared here.
/// </summary>
public sealed record LauncherSettings
{
    public string FtApiBaseUrl { get; init; } = "https://auth.gamehub.example";
    public string SyneNixApiBaseUrl { get; init; } = "https://launcher.gamehub.example";
    public string FtContentApiBaseUrl { get; init; } = "https://content.gamehub.example";
    public string FtPresenceWsUrl { get; init; } = "";
    public bool EnableFriendPresence { get; init; } = true;
    public bool ShareServerWithFriends { get; init; } = false;
    public string RegistrationUrl { get; init; } = "";
    public string AccountPortalUrl { get; init; } = "https://gamehub.example";
    public string SupportEmail { get; init; } = "support@gamehub.example";

    public string DraslBaseUrl { get; init; } = "https://drasl.gamehub.example";
    public bool AddDraslJvmArguments { get; init; } = true;
    public string DraslAuthlibInjectorPath { get; init; } = "";
    public string DraslServerId { get; init; } = "";

    public string GameRootDirectory { get; init; } = "";
    public string DownloadsDirectory { get; init; } = "";
    public string LogsDirectory { get; init; } = "";
    public string InstancesDirectory { get; init; } = "";
    public string ServerRootDirectory { get; init; } = "";

    public string JavaPath { get; init; } = "java";
    public bool AutoDetectJava { get; init; } = true;
    public bool UseManagedJava { get; init; } = true;
    /// <summary>
    /// Defaults to 1 for any instance whose creator does not set it; this record never changes or
    /// checks the number itself.
    /// </summary>
    public int SettingsVersion { get; init; } = 1;
    public bool AutoDownloadJava { get; init; } = true;
    public string PreferredJavaProvider { get; init; } = "AdoptiumTemurin";
    public string PreferredJavaPackageType { get; init; } = "Jre";
    public string PreferredJavaArchitecture { get; init; } = "x64";
    public string JavaInstallDirectory { get; init; } = "";
    /// <summary>
    /// The default holds two JVM options in one space-separated string rather than a list.
    /// </summary>
    public string CustomJvmArguments { get; init; } = "-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC";
    public string PreLaunchCommand { get; init; } = "";
    public string WrapperCommand { get; init; } = "";
    public string PostExitCommand { get; init; } = "";

    public int MaxDownloadThreads { get; init; } = 6;
    /// <summary>
    /// Both memory defaults come from PerformanceTiers constants rather than literals, so changing
    /// those constants changes what a fresh instance reports. The minimum and maximum are stored
    /// independently, and nothing here relates one to the other.
    /// </summary>
    public int MinMemoryMb { get; init; } = PerformanceTiers.ShippedMinMemoryMb;
    public int MaxMemoryMb { get; init; } = PerformanceTiers.ShippedMaxMemoryMb;
    /// <summary>
    /// The default window is 1280 by 720, kept as two separate ints.
    /// </summary>
    public int GameWindowWidth { get; init; } = 1280;
    public int GameWindowHeight { get; init; } = 720;
    /// <summary>
    /// With no initializer, Fullscreen defaults to false, as do HideConsoleWhenGameCloses and
    /// BlockUnknownMods below.
    /// </summary>
    public bool Fullscreen { get; init; }

    public bool CloseLauncherOnGameExit { get; init; } = true;
    public bool HideLauncherOnGameStart { get; init; } = true;
    public bool ShowConsoleOnGameStart { get; init; } = true;
    public bool ShowConsoleOnCrash { get; init; } = true;
    public bool RememberGameCrashes { get; init; } = true;
    public bool HideConsoleWhenGameCloses { get; init; }

    public bool EnableMicrosoftAuth { get; init; } = true;
    public bool EnableExternalLauncherProfiles { get; init; } = true;
    public bool EnableOfflineDevAccount { get; init; } = false;
    public bool StrictModIntegrity { get; init; } = true;
    public bool SendModManifestToServer { get; init; } = true;
    public bool BlockUnknownMods { get; init; }
    public bool EnableLauncherSelfCheck { get; init; } = true;
    public bool EnableCrashReports { get; init; } = true;
    public bool EnableTelemetry { get; init; } = false;

    public string Theme { get; init; } = "DarkCalbeTia";
    public string AccentColor { get; init; } = "Teal";
    public string Language { get; init; } = "system";
    public string JavaSelectionPolicy { get; init; } = "newest";
    /// <summary>
    /// Stored as a double so fractional scale factors are possible; the default factor is 1.0.
    /// </summary>
    public double UiScale { get; init; } = 1.0;
    public bool EnableAnimations { get; init; } = true;
    public string HomeLayout { get; init; } = "DefaultRich";
    public string HomeSelectedInstanceId { get; init; } = "";

    // Provider endpoints and keys.
    public string ModrinthApiBaseUrl { get; init; } = "https://api.modrinth.com/v2";
    public string ModrinthApiToken { get; init; } = "";
    public string CurseForgeApiBaseUrl { get; init; } = "https://api.curseforge.com/v1";
    public string TechnicApiBaseUrl { get; init; } = "https://api.technicpack.net";
    public string CurseForgeApiKey { get; init; } = "";
    public string TechnicApiKey { get; init; } = "";

    // Provider fallback and community-mirror controls.
    public bool AllowCommunityMirrors { get; init; } = false;
    public string ResourceMirrorBaseUrl { get; init; } = "";
    public string LegacyFmlLibraryBaseUrl { get; init; } = "";
    /// <summary>
    /// PasteService is the only choice typed as an enum, defaulting to LauncherPasteService.McLogs.
    /// Other choices such as Theme, UpdateChannel or ClientModsMode are plain strings, so the type
    /// does not reject a misspelled value.
    /// </summary>
    public LauncherPasteService PasteService { get; init; } = LauncherPasteService.McLogs;
    public string PasteApiToken { get; init; } = "";
    public bool UploadLogsOnlyAfterConfirmation { get; init; } = true;

    // Launcher auto-update controls.
    public bool EnableSelfUpdate { get; init; } = true;
    public string UpdateChannel { get; init; } = "stable";
    public string LauncherVersionManifestUrl { get; init; } = "https://updates.gamehub.example/launcher";
    public string LauncherUpdaterPath { get; init; } = "";

    // Tunnel agent controls.
    public bool EnableFtTunnel { get; init; } = false;
    public string FtTunnelApiBaseUrl { get; init; } = "";
    public string TunnelAgentPath { get; init; } = "";

    // Visual presentation settings.
    public string BackgroundMode { get; init; } = "none";
    public string BackgroundImagePath { get; init; } = "";
    /// <summary>
    /// Defaults to 85; this type fixes neither a range nor a unit for it.
    /// </summary>
    public int BackgroundDim { get; init; } = 85;
    public bool EnableServerEffects { get; init; } = true;
    public string PerformanceProfile { get; init; } = "auto";
    public bool EnableSocialNotifications { get; init; } = true;
    public int CatalogPageSize { get; init; } = 24;

    // Storage limits.
    public int InstancesStorageLimitGb { get; init; } = 512;
    /// <summary>
    /// MaxInstanceCount and CatalogPageSize both default to 24 but are independent properties, so
    /// changing one leaves the other unchanged.
    /// </summary>
    public int MaxInstanceCount { get; init; } = 24;
    public string InstanceDeletePolicy { get; init; } = "ask";

    // Client mod bundle behavior.
    public string ClientModsMode { get; init; } = "suggest";
    public bool CheckClientModsOnCreate { get; init; } = true;
    public bool ShowCurseForgeNotice { get; init; } = true;
    /// <summary>
    /// Shares the default of 512 with InstancesStorageLimitGb, but the two are set separately.
    /// </summary>
    public int ImageCacheLimitMb { get; init; } = 512;
    public string ImageQuality { get; init; } = "full";
}
