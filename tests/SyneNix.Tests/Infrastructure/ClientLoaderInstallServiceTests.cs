/*
 * Checks ClientLoaderInstallService, which turns a Minecraft version plus a loader kind and loader
 * version into the id the game is launched with, and installs that loader's profile into a game
 * directory. HTTP goes through the Meta handler, which answers every request with status 200 and
 * the text its delegate returns for the URL, or lets the delegate throw. The first test proves
 * that resolving launch ids and installing vanilla make no request at all, because its handler
 * throws on any call. The second test feeds in a Fabric version listing, a profile and one jar. It
 * then checks the chosen stable version, the written version JSON and the library whose hash the
 * profile declares.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Infrastructure.Services.Minecraft.Installers;

namespace SyneNix.Tests.Infrastructure;

public sealed class ClientLoaderInstallServiceTests
{
    [Fact]
    public async Task LaunchIdsFollowEachLoaderAndVanillaNeedsNoNetwork()
    {
        // Any request would throw, so the calls below succeeding shows that these paths stay
        // offline.
        ClientLoaderInstallService service = new(new HttpClient(new Meta(_ => throw new HttpRequestException("offline"))));

        // Each loader builds its id differently: Fabric and Quilt put the loader version before
        // the game version, Forge puts it after, NeoForge keeps only its own version, and vanilla
        // keeps the game version unchanged.
        Assert.Equal(
            ["1.20.1", "fabric-loader-0.16.9-1.20.1", "quilt-loader-0.27.1-1.20.1", "1.20.1-forge-47.3.0", "neoforge-21.1.77"],
            new[]
            {
                service.ResolveLaunchVersionId("1.20.1", MinecraftLoaderKind.Vanilla, ""),
                service.ResolveLaunchVersionId("1.20.1", MinecraftLoaderKind.Fabric, "0.16.9"),
                service.ResolveLaunchVersionId("1.20.1", MinecraftLoaderKind.Quilt, "0.27.1"),
                service.ResolveLaunchVersionId("1.20.1", MinecraftLoaderKind.Forge, "47.3.0"),
                service.ResolveLaunchVersionId("1.21.1", MinecraftLoaderKind.NeoForge, "21.1.77"),
            });

        Stages stages = new();
        ClientLoaderInstallResult vanilla = await service.InstallAsync(
            Request(MinecraftLoaderKind.Vanilla, "", TestDataRoot.NewPaths().GameDirectory), stages, CancellationToken.None);
        Assert.Equal("1.20.1", vanilla.LaunchVersionId);
        // Stages keeps only the last reported stage, so this checks that the vanilla install ends
        // by reporting Complete.
        Assert.Equal(MinecraftInstallStage.Complete, stages.Last);
    }

    [Fact]
    public async Task FabricLatestWritesTheStableProfileAndItsVerifiedLibraries()
    {
        byte[] jar = Encoding.UTF8.GetBytes("jar");
        // The profile below declares this upper-case hex SHA-1 for the library, so the jar served
        // later matches what the profile describes.
        string sha1 = Convert.ToHexString(SHA1.HashData(jar));
        string gameDirectory = TestDataRoot.NewPaths().GameDirectory;
        // The listing puts an unstable beta first, and asking for "latest" is expected to skip it
        // and take the first stable entry, 0.16.9. Any other URL throws, so the install can fetch
        // nothing beyond these three.
        ClientLoaderInstallService service = new(new HttpClient(new Meta(uri => uri switch
        {
            "https://meta.fabricmc.net/v2/versions/loader/1.20.1" =>
                """[{"loader":{"version":"0.17.0-beta","stable":false}},{"loader":{"version":"0.16.9","stable":true}}]""",
            "https://meta.fabricmc.net/v2/versions/loader/1.20.1/0.16.9/profile/json" =>
                $$"""{"id":"fabric-loader-0.16.9-1.20.1","inheritsFrom":"1.20.1","libraries":[{"name":"net.fabricmc:fabric-loader:0.16.9","url":"https://maven.fabricmc.net/","sha1":"{{sha1}}"}]}""",
            "https://maven.fabricmc.net/net/fabricmc/fabric-loader/0.16.9/fabric-loader-0.16.9.jar" => "jar",
            _ => throw new HttpRequestException(uri),
        })));

        ClientLoaderInstallResult result = await service.InstallAsync(
            Request(MinecraftLoaderKind.Fabric, "latest", gameDirectory), new Stages(), CancellationToken.None);

        // The path follows Maven layout for net.fabricmc:fabric-loader:0.16.9: the group parts
        // become net/fabricmc, followed by the artifact, the version folder and
        // fabric-loader-0.16.9.jar.
        string library = Path.Combine(gameDirectory, "libraries", "net", "fabricmc", "fabric-loader", "0.16.9", "fabric-loader-0.16.9.jar");
        Assert.Equal(("fabric-loader-0.16.9-1.20.1", "0.16.9"), (result.LaunchVersionId, result.LoaderVersion));
        Assert.Contains("\"inheritsFrom\":\"1.20.1\"", File.ReadAllText(result.VersionJsonPath));
        Assert.Equal([library], result.InstalledLibraries);
        Assert.Equal(jar, File.ReadAllBytes(library));
    }

    /// <summary>
    /// Fixes the game version at 1.20.1 for both tests, so only the loader, its version and the
    /// target directory vary.
    /// </summary>
    private static ClientLoaderInstallRequest Request(MinecraftLoaderKind loader, string loaderVersion, string gameDirectory)
        => new("1.20.1", loader, loaderVersion, gameDirectory, "", "", "java", false);

    private sealed class Stages : IProgress<MinecraftInstallProgress>
    {
        public MinecraftInstallStage? Last { get; private set; }

        public void Report(MinecraftInstallProgress value) => Last = value.Stage;
    }

    private sealed class Meta(Func<string, string> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request.RequestUri!.ToString())) });
    }
}
