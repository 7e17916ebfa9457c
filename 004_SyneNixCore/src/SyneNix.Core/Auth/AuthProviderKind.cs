namespace SyneNix.Core.Auth;

/// <summary>Вид провайдера авторизации.</summary>
public enum AuthProviderKind
{
    FtApi,
    Microsoft,
    ExternalLauncherProfile,
    OfflineDev,
}
