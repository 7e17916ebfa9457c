/*
 * Builds the full launch stack against the StandIn server: settings with automatic Java download
 * off, a token from a real login, an instance store, Minecraft, loader and content installers, a
 * Java resolver and the game launch service. They are wired into one GameLaunchPipeline behind
 * InstanceLaunchService. The first test launches a new vanilla build, which downloads the 1.20.1
 * client jar and stops at the authlib stage. ServerLaunchPreparer on the same pipeline resolves
 * Java and reports the same failure prefix. The second test closes the LaunchGate first and
 * expects a refusal before any stage is reported.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Manifest;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;
using SyneNix.Infrastructure.Services.Minecraft.Installers;
using SyneNix.Infrastructure.Services.Minecraft.Java;
using SyneNix.Infrastructure.Services.Minecraft.Launching;
using SyneNix.Infrastructure.Services.Minecraft.Servers;
using SyneNix.Core.Services.Servers;

namespace SyneNix.Tests.Launching;

/// <summary>Launching a build through InstanceLaunchService and GameLaunchPipeline against the stand-in back end.</summary>
public sealed class GameLaunchPipelineTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ANewBuildIsInstalledFromTheMirrorAndStopsAtTheMissingAuthAgent()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        (InstanceLaunchService launcher, Guid instanceId, GameLaunchPipeline pipeline) = await LauncherAsync(paths, gate: null);
        List<string> stages = [];

        ServerConnectResult result = await launcher.LaunchAsync(instanceId, new Record(stages), None);
        // Reuses the pipeline's preparation. It gets a Java path and then stops at the same
        // authlib failure, reported in Error.
        ServerLaunchPreparation server = await new ServerLaunchPreparer(pipeline).PrepareAsync("1.20.1", null, None);

        Assert.False(result.Success);
        Assert.Equal("AUTHLIB_UNAVAILABLE", result.ErrorCode);
        Assert.StartsWith("Не удалось подготовить Loki", result.Message);
        // Distinct collapses repeated reports of a stage and keeps the order in which stages first
        // appeared.
        Assert.Equal(["session", "minecraft", "java", "authlib"], stages.Distinct());
        // The client jar lands under the shared game directory's versions/1.20.1, not inside the
        // instance folder.
        Assert.True(File.Exists(Path.Combine(paths.GameDirectory, "versions", "1.20.1", "1.20.1.jar")));
        Assert.NotNull(server.JavaPath);
        Assert.StartsWith("Не удалось подготовить Loki", server.Error);
    }

    [Fact]
    public async Task AClosedLaunchGateRefusesBeforeAnyStage()
    {
        LaunchGate gate = new();
        // The close reason comes back unchanged as the refusal message.
        gate.Close("Устанавливается обновление лаунчера.");
        (InstanceLaunchService launcher, Guid instanceId, _) = await LauncherAsync(TestDataRoot.NewPaths(), gate);
        List<string> stages = [];

        ServerConnectResult refused = await launcher.LaunchAsync(instanceId, new Record(stages), None);

        Assert.Equal(("LAUNCHER_UPDATE_REQUIRED", "Устанавливается обновление лаунчера."), (refused.ErrorCode, refused.Message));
        // Nothing is reported, so the gate is checked before the session stage.
        Assert.Empty(stages);
    }

    private async Task<(InstanceLaunchService Launcher, Guid InstanceId, GameLaunchPipeline Pipeline)> LauncherAsync(AppPaths paths, ILaunchGate? gate)
    {
        // The record copy changes only AutoDownloadJava; every URL still points at the StandIn
        // server.
        MemorySettings settings = new(standIn.Settings with { AutoDownloadJava = false });
        // The access token reaches both the session service and the content installer through
        // FixedToken.
        string token = (await new SettingsFtApiClient(Http, settings).LoginAsync("steve", "steve-pass", None)).Session!.AccessToken;
        FixedToken tokens = new(token);
        JsonInstanceManagerService instances = new(paths);
        GameInstanceProfile profile = await instances.CreateAsync(
            new CreateInstanceRequest("Ваниль", "1.20.1", "vanilla", null, new InstanceRuntimeSettings(), []), None);
        // One MinecraftInstallService and one DefaultJavaResolver are shared by the pipeline and
        // DefaultGameLaunchService.
        MinecraftInstallService minecraft = new(Http);
        DefaultJavaResolver java = new(paths);
        HttpLauncherManifestService manifests = new(Http, settings);
        // Content install checks the launcher manifest with RsaLauncherManifestVerifier. The gate
        // is null in the first test.
        GameLaunchPipeline pipeline = new(
            paths,
            settings,
            new HttpFtMinecraftSessionService(Http, settings, tokens),
            minecraft,
            new ClientLoaderInstallService(Http),
            new ContentInstallService(Http, settings, manifests, new RsaLauncherManifestVerifier(), tokens, NullLogger<ContentInstallService>.Instance),
            java,
            new DefaultGameLaunchService(paths, minecraft, instances, java, new RunningGameRegistry(paths)),
            instances,
            launchGate: gate);
        // The pipeline is returned too, so ServerLaunchPreparer runs on the same data root and
        // settings.
        return (new InstanceLaunchService(instances, pipeline, NullLogger<InstanceLaunchService>.Instance), profile.Instance.Id, pipeline);
    }

    // Unlike Progress<T>, records each stage before the call returns.
    private sealed class Record(List<string> stages) : IProgress<ServerConnectProgress>
    {
        public void Report(ServerConnectProgress value)
        {
            // The lock guards the list if reports arrive from several threads.
            lock (stages)
            {
                stages.Add(value.Stage);
            }
        }
    }
}
