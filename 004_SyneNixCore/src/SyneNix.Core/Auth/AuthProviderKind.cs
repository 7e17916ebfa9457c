/*
 * Names the authorization provider kinds; CalbeTia is the default (zero) value.
 */
namespace SyneNix.Core.Auth;

/// <summary>Вид провайдера авторизации.</summary>
public enum AuthProviderKind
{
    CalbeTia,
    Microsoft,
    ExternalLauncherProfile,
    OfflineDev,
}
