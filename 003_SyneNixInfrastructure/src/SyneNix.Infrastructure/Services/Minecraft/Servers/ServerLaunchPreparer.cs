/*
 * Gets a server ready to start by asking the shared launch pipeline first for a Java runtime and
 * then for auth agent details. When both succeed, it builds the JVM agent flag from them. The Java
 * lookup comes first, and when it finds nothing, auth preparation is never attempted.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Services.Minecraft.Launching;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// Prepares the pieces a server needs before it can start: a suitable Java runtime and the
/// CalbeTia auth agent flags. Reuses the client launch pipeline.
/// </summary>
public sealed class ServerLaunchPreparer : IServerLaunchPreparer
{
    private readonly GameLaunchPipeline pipeline;

    public ServerLaunchPreparer(GameLaunchPipeline pipeline)
    {
        this.pipeline = pipeline;
    }

    /// <summary>
    /// There are three outcomes: no Java gives (null, null, message); failed auth gives (java,
    /// null, error), using a default localized message when the pipeline supplies none; success
    /// gives (java, flag, null).
    /// </summary>
    public async Task<ServerLaunchPreparation> PrepareAsync(string minecraftVersion, IProgress<ServerConnectProgress>? progress, CancellationToken cancellationToken)
    {
        var java = await pipeline.ResolveJavaForServerAsync(minecraftVersion, progress, cancellationToken);
        if (java is null)
        {
            return new(null, null, Loc.F("Нет подходящей Java для сервера Minecraft {0}. Включите автоматическую загрузку Java в «Настройках».", minecraftVersion));
        }

        (var agentPath, var authlibInjectorUrl, var error) = await pipeline.PrepareServerAuthAsync(cancellationToken);
        if (agentPath is null || authlibInjectorUrl is null)
        {
            return new(java, null, error ?? Loc.T("Не удалось подготовить вход через CalbeTia."));
        }

        // An agent path "agent.jar" with URL "U" produces the flag "-javaagent:agent.jar=U".
        return new(java, "-javaagent:" + agentPath + "=" + authlibInjectorUrl, null);
    }
}
