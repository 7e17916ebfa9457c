/*
 * Runs a shared-build round trip against the StandIn server. The sender's build gets two mods
 * downloaded from the server's Modrinth endpoint plus one random jar. PackAsync lists only the
 * catalogue files and names the random jar as skipped. The sender shares the pack with the
 * receiver, who installs it into a separate data root; the friendship is removed in a finally
 * block. A copy whose hash points at another catalogue file must throw and leave only the first
 * build behind.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Social;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

namespace SyneNix.Tests.Infrastructure;

/// <summary>A build shared from Steve to Alex through the stand-in: its mod list travels, Alex's launcher fetches the files
/// from Modrinth. Befriends steve and alex on the shared stand-in, so it runs apart from the other tests that do.</summary>
[Collection(nameof(SharedBuildRunsAlone))]
public sealed class SharedBuildPackagerTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ASharedBuildIsInstalledWithTheSendersFilesAndATamperedOneLeavesNoBuild()
    {
        JsonInstanceManagerService steveBuilds = new(TestDataRoot.NewPaths());
        GameInstanceProfile source = await steveBuilds.CreateAsync(
            new CreateInstanceRequest("Две мода", "1.20.1", "fabric", null, new InstanceRuntimeSettings(), []), None);
        string mods = Directory.CreateDirectory(Path.Combine(source.Instance.Directory, "mods")).FullName;
        foreach (string slug in new[] { "stub-core", "swift-render" })
        {
            // Takes the first file of the first version the listing returns for the slug.
            JsonElement file = (await Http.GetFromJsonAsync<JsonElement>($"{standIn.Settings.ModrinthApiBaseUrl}/project/{slug}/version", None))[0].GetProperty("files")[0];
            await File.WriteAllBytesAsync(Path.Combine(mods, file.GetProperty("filename").GetString()!), await Http.GetByteArrayAsync(file.GetProperty("url").GetString(), None), None);
        }

        // Random bytes match no catalogue hash, so the packager cannot map this jar to a source.
        await File.WriteAllBytesAsync(Path.Combine(mods, "handmade.jar"), RandomNumberGenerator.GetBytes(64), None);

        SharedBuildPack pack = await new SharedBuildPackager(Http, new MemorySettings(standIn.Settings), steveBuilds).PackAsync(source, None);

        // Two files, both sourced from modrinth; the random jar appears only by name in
        // SkippedFiles.
        Assert.Equal(2, pack.Files.Count);
        Assert.All(pack.Files, file => Assert.Equal("modrinth", file.Source));
        Assert.Equal(["handmade.jar"], pack.SkippedFiles);

        HttpSocialService steve = await SocialAsAsync("steve", "steve-pass");
        HttpSocialService alex = await SocialAsAsync("alex", "alex-pass");
        await steve.SendRequestAsync("Alex", None);
        // The request is picked by display name. Its PlayerId is the sender's id, needed to accept
        // it and later to remove the friendship.
        Guid steveId = Assert.Single(await alex.GetRequestsAsync(None), request => request.DisplayName == "Steve").PlayerId;
        await alex.AcceptRequestAsync(steveId, None);
        SharedBuildInfo received;
        try
        {
            Guid alexId = Assert.Single(await steve.GetFriendsAsync(None), friend => friend.DisplayName == "Alex").PlayerId;
            SharedBuildInfo shared = await steve.ShareBuildAsync(
                new ShareBuildRequest(source.Instance.Name, "1.20.1", "fabric", "0.15.11", pack.Files, [alexId]), None);
            received = Assert.Single(await alex.GetIncomingBuildsAsync(None), build => build.Id == shared.Id);
        }
        finally
        {
            // Runs even if sharing fails, so the shared server state does not keep the two
            // accounts as friends.
            await alex.RemoveAsync(steveId, None);
        }

        JsonInstanceManagerService alexBuilds = new(TestDataRoot.NewPaths());
        SharedBuildPackager packager = new(Http, new MemorySettings(standIn.Settings), alexBuilds);
        // The install name given here replaces the shared build's name, as the next assertion
        // shows.
        GameInstanceProfile installed = await packager.InstallAsync(received, "От Стива", null, None);

        Assert.Equal(("От Стива", "1.20.1", "fabric"), (installed.Instance.Name, installed.Instance.MinecraftVersion, installed.Instance.Loader));
        // The loader version given at share time is kept in the profile metadata under
        // "loaderVersion".
        Assert.Equal("0.15.11", Assert.Single(await alexBuilds.GetProfilesAsync(None)).Metadata["loaderVersion"]);
        // Each installed mod is mapped to "mods/"+name with its lower-case SHA-512 hex. Both sides
        // are ordered, so the comparison ignores listing order but requires the same paths and
        // hashes.
        Assert.Equal(
            pack.Files.Select(file => (file.Path, file.Sha512)).Order(),
            Directory.GetFiles(Path.Combine(installed.Instance.Directory, "mods"))
                .Select(path => ("mods/" + Path.GetFileName(path), Convert.ToHexStringLower(SHA512.HashData(File.ReadAllBytes(path)))))
                .Order());

        // A file whose hash names another catalogue file (a different size) fails the install and leaves no build behind.
        SharedBuildInfo tampered = received with { Files = [received.Files[0] with { Sha512 = received.Files[1].Sha512 }] };
        // The swapped hash belongs to a file of a different size, so the download cannot satisfy
        // it.
        await Assert.ThrowsAsync<SocialException>(() => packager.InstallAsync(tampered, "Подменённая", null, None));
        // Still one profile and one instance folder, so the failed install removed whatever it had
        // created.
        Assert.Single(await alexBuilds.GetProfilesAsync(None));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(installed.Instance.Directory)!));
    }

    private async Task<HttpSocialService> SocialAsAsync(string login, string password)
    {
        MemorySettings settings = new(standIn.Settings);
        // Logs in through SettingsFtApiClient and keeps the session's access token. Each service
        // gets its own MemorySettings.
        string token = (await new SettingsFtApiClient(Http, settings).LoginAsync(login, password, None)).Session!.AccessToken;
        return new HttpSocialService(Http, settings, new FixedToken(token));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition(nameof(SharedBuildRunsAlone), DisableParallelization = true)]
public sealed class SharedBuildRunsAlone;
