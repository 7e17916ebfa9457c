namespace SyneNix.Core.Services.Servers;

/// <summary>
/// Makes a server install playable: client-mod preparation (skip-list
/// matched by MC major through the install registry; failure throws the
/// shared <c>MicrosoftAccountRequiredForClientModsException</c>),
/// approved-LAN op into <c>ops.json</c> and the auto-save golden preset.
///
/// <para><b>Caller contract:</b> rebuild the launch options only when
/// <c>ClientModStagingChanged</c> is true - staging must finish BEFORE the
/// client classpath is built, or the client runs without FancyMenu and
/// saves outside <c>velvatra/</c>.</para>
/// </summary>
public interface IServerLaunchPreparer
{
    /// <summary>
    /// Progress is nullable and reuses the connect flow's ServerConnectProgress stages; check
    /// ClientModStagingChanged on the result before rebuilding launch options.
    /// </summary>
    Task<ServerLaunchPreparation> PrepareAsync(
        string minecraftVersion,
        IProgress<SyneNix.Core.Services.Launching.ServerConnectProgress>? progress,
        CancellationToken cancellationToken);
}
