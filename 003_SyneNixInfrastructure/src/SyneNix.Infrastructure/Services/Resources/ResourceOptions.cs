using SyneNix.Core;

namespace SyneNix.Infrastructure.Services.Resources;

/// <summary>How remote resource packs are refreshed when the launcher starts.</summary>
public sealed class ResourceStartupOptions
{
    public string LauncherVersion { get; set; } = SyneNix.Core.LauncherVersion.Current;
    public bool EnableRemoteRefresh { get; set; } = true;
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(10);
}

/// <summary>What a remote resource pack must satisfy before it is cached or applied.</summary>
public sealed class ResourcePackVerificationOptions
{
    public Version CurrentLauncherVersion { get; init; } = LauncherVersion.AsVersion;
    public bool RequireManifestSignature { get; init; } = true;
    public IReadOnlyDictionary<string, string> PublicKeysPemByKeyId { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
