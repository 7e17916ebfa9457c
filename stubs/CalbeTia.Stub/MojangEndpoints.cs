// Stand-in for Mojang's version manifest and downloads (see Program.cs), reached through ResourceMirrorBaseUrl.
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeTia.Stub;

/// <summary>
/// One release (<see cref="Seed.Release"/>) whose client and server are the stand-in game jars. Set the
/// launcher's ResourceMirrorBaseUrl to <c>http://127.0.0.1:&lt;port&gt;/mirror/</c> with AllowCommunityMirrors on.
/// The launcher rewrites only mojang.com/minecraft.net hosts to the mirror, so the loopback URLs in these
/// answers are fetched as written.
/// </summary>
public static class MojangEndpoints
{
    /// <summary>
    /// Mojang's own version files list the game's libraries and an asset index full of objects;
    /// this one lists no libraries, and its asset index has an empty objects map.
    /// </summary>
    private const string AssetIndexId = "stand-in";
    private static readonly byte[] AssetIndex = "{\"objects\":{}}"u8.ToArray();
    private static readonly DateTimeOffset Released = new(2023, 6, 12, 13, 25, 51, TimeSpan.Zero);

    public static void Map(WebApplication app)
    {
        // MojangGameVersionService resolves "mc/game/..." against the mirror base as given, so a base
        // without the trailing slash ("…/mirror") lands on the root path.
        app.MapGet("/mirror/mc/game/version_manifest_v2.json", Manifest);
        app.MapGet("/mc/game/version_manifest_v2.json", Manifest);

        app.MapGet("/mirror/v1/packages/stand-in/{id}.json", (string id, HttpRequest request, StubState state) =>
            id == state.Data.Release
                ? WithJars(state, jars => Results.Bytes(VersionJson(StubState.BaseUrl(request), state.Data.Release, jars), "application/json"))
                : Results.NotFound());

        app.MapGet($"/mirror/v1/packages/stand-in/indexes/{AssetIndexId}.json", () => Results.Bytes(AssetIndex, "application/json"));

        app.MapGet("/mirror/v1/objects/{sha1}/{file}", (string sha1, string file, StubState state) =>
            WithJars(state, jars => (file switch { "client.jar" => jars.Client, "server.jar" => jars.Server, _ => null }) is { } jar && jar.Sha1 == sha1
                ? Results.File(jar.Path, "application/java-archive", file)
                : Results.NotFound()));
    }

    /// <summary>
    /// Mojang's manifest lists every release and snapshot, with its own latest snapshot. This one
    /// lists only the seeded release and names that same release as the latest snapshot.
    /// </summary>
    private static IResult Manifest(HttpRequest request, StubState state) => WithJars(state, jars =>
    {
        string baseUrl = StubState.BaseUrl(request);
        string release = state.Data.Release;
        byte[] version = VersionJson(baseUrl, release, jars);
        return Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(new
        {
            latest = new { release, snapshot = release },
            versions = new[]
            {
                new
                {
                    id = release,
                    type = "release",
                    url = $"{baseUrl}/mirror/v1/packages/stand-in/{release}.json",
                    time = Released,
                    releaseTime = Released,
                    sha1 = Sha1(version),
                    complianceLevel = 1,
                },
            },
        }, StubState.Json), "application/json");
    });

    private static byte[] VersionJson(string baseUrl, string release, GameJars jars) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        id = release,
        type = "release",
        mainClass = GameJars.ClientMainClass,
        time = Released,
        releaseTime = Released,
        minimumLauncherVersion = 21,
        complianceLevel = 1,
        assets = AssetIndexId,
        assetIndex = new
        {
            id = AssetIndexId,
            sha1 = Sha1(AssetIndex),
            size = AssetIndex.Length,
            totalSize = 0,
            url = $"{baseUrl}/mirror/v1/packages/stand-in/indexes/{AssetIndexId}.json",
        },
        downloads = new
        {
            client = Download(baseUrl, jars.Client, "client.jar"),
            server = Download(baseUrl, jars.Server, "server.jar"),
        },
        javaVersion = new { component = "java-runtime-gamma", majorVersion = 17 },
        libraries = Array.Empty<object>(),
        arguments = new
        {
            game = new[]
            {
                "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                "--accessToken", "${auth_access_token}",
            },
            jvm = new[] { "-cp", "${classpath}" },
        },
    }, StubState.Json);

    private static object Download(string baseUrl, GameJar jar, string file) =>
        new { sha1 = jar.Sha1, size = jar.Size, url = $"{baseUrl}/mirror/v1/objects/{jar.Sha1}/{file}" };

    private static IResult WithJars(StubState state, Func<GameJars, IResult> answer)
    {
        try
        {
            return answer(GameJars.For(state.Data.Release));
        }
        catch (InvalidOperationException exception)
        {
            Console.Error.WriteLine("Mojang stand-in: " + exception.Message);
            return Results.Problem(exception.Message, statusCode: StatusCodes.Status500InternalServerError, title: "The stand-in game jars could not be built");
        }
    }

    private static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
}
