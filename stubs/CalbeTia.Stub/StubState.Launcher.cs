// Stand-in for the FT Launcher API (see Program.cs): the catalog, the files it serves, the manifest signing key and the Drasl game sessions.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalbeTia.Stub;

public sealed partial class StubState
{
    /// <summary>The manifest signing key, made at start: RSA 2048, used as RS256.</summary>
    private readonly RSA _manifestKey = RSA.Create(2048);
    private readonly Dictionary<string, MinecraftSession> _minecraftSessions = new(StringComparer.Ordinal);
    private LauncherSeed? _launcher;
    private IReadOnlyList<CatalogCustomization>? _customizations;
    private IReadOnlyDictionary<string, CatalogFile>? _catalogFiles;
    private string? _manifestKeyId;

    /// <summary>When this stand-in started: the manifest's <c>generatedAt</c>.</summary>
    public DateTimeOffset LauncherStartedAt { get; } = DateTimeOffset.UtcNow;

    /// <summary>Drasl profiles by CalbeTia player id, made by the player's first game session.</summary>
    public Dictionary<Guid, DraslLink> DraslLinks { get; } = [];

    /// <summary>The seed section <c>launcher</c>: environment, servers, modpacks, configurations.</summary>
    public LauncherSeed Launcher
    {
        get
        {
            lock (Sync)
            {
                return _launcher ??= Data.Section<LauncherSeed>("launcher");
            }
        }
    }

    /// <summary>The seed section <c>customizations</c> (skins and capes), which the content API reads too.</summary>
    public IReadOnlyList<CatalogCustomization> CatalogCustomizations
    {
        get
        {
            lock (Sync)
            {
                return _customizations ??= Data.Section<List<CatalogCustomization>>("customizations");
            }
        }
    }

    /// <summary>The catalog's own files by name: each customization's PNG, drawn from its seeded colours.</summary>
    public IReadOnlyDictionary<string, CatalogFile> CatalogFiles
    {
        get
        {
            lock (Sync)
            {
                return _catalogFiles ??= CatalogCustomizations
                    .SelectMany(item => item.Files.Select(file => (item, name: CatalogFileName(file.Url))))
                    .ToDictionary(
                        entry => entry.name,
                        entry => CatalogFile.Of(entry.name, "image/png", SlotOf(entry.item) == "cape"
                            ? PngImage.Cape(entry.item.Colors ?? [])
                            : PngImage.Skin(entry.item.Colors ?? [])),
                        StringComparer.Ordinal);
            }
        }
    }

    public string ManifestKeyId
    {
        get
        {
            lock (Sync)
            {
                return _manifestKeyId ??= "calbetia-stub-" + Convert.ToHexStringLower(SHA256.HashData(_manifestKey.ExportParameters(false).Modulus!))[..16];
            }
        }
    }

    /// <summary>The public half of the signing key as an RSA JWK.</summary>
    public object ManifestJwk()
    {
        RSAParameters key = _manifestKey.ExportParameters(false);
        return new { kty = "RSA", use = "sig", kid = ManifestKeyId, alg = "RS256", n = Base64Url(key.Modulus!), e = Base64Url(key.Exponent!) };
    }

    /// <summary>The digest ("sha256:" + lowercase hex) and base64 RS256 signature of the payload bytes.</summary>
    public (string Digest, string Signature) SignManifest(byte[] payload)
    {
        lock (Sync)
        {
            return ("sha256:" + Convert.ToHexStringLower(SHA256.HashData(payload)),
                Convert.ToBase64String(_manifestKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }
    }

    /// <summary>When the player last signed in (their newest session), or null.</summary>
    public DateTimeOffset? LastSignInOf(Guid playerId)
    {
        lock (Sync)
        {
            return Sessions.Where(session => session.PlayerId == playerId).Select(session => (DateTimeOffset?)session.CreatedAt).Max();
        }
    }

    public DraslLink? DraslLinkOf(Guid playerId)
    {
        lock (Sync)
        {
            return DraslLinks.GetValueOrDefault(playerId);
        }
    }

    /// <summary>
    /// A game session for the player under their display name, linking a Drasl profile on first use; a new
    /// session for the same client token replaces the previous one. Null with the error code when refused.
    /// </summary>
    public MinecraftSession? IssueMinecraftSession(Player player, string clientToken, out string? error)
    {
        lock (Sync)
        {
            string name = player.DisplayName;
            bool taken = DraslLinks.Values.Any(link => link.PlayerUuid != player.Id && string.Equals(link.PlayerName, name, StringComparison.OrdinalIgnoreCase));
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_]{3,16}$") || taken)
            {
                error = "minecraft_name_unavailable";
                return null;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            DraslLinks[player.Id] = DraslLinks.TryGetValue(player.Id, out DraslLink? link)
                ? link with { PlayerName = name, LastSyncedAt = now }
                : new DraslLink(player.Id, name, now, now);
            foreach (string stale in _minecraftSessions.Values.Where(session => session.PlayerId == player.Id && session.ClientToken == clientToken).Select(session => session.AccessToken).ToList())
            {
                _minecraftSessions.Remove(stale);
            }

            MinecraftSession issued = new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), clientToken, player.Id, player.Id, name, now);
            _minecraftSessions[issued.AccessToken] = issued;
            error = null;
            return issued;
        }
    }

    /// <summary>The game session behind a Minecraft access token, or null.</summary>
    public MinecraftSession? FindMinecraftSession(string accessToken)
    {
        lock (Sync)
        {
            return _minecraftSessions.GetValueOrDefault(accessToken);
        }
    }

    /// <summary>"skin" or "cape", from the customization's manifest.</summary>
    public static string? SlotOf(CatalogCustomization item) =>
        item.Manifest.ValueKind == JsonValueKind.Object && item.Manifest.TryGetProperty("slot", out JsonElement slot) && slot.ValueKind == JsonValueKind.String
            ? slot.GetString()?.ToLowerInvariant()
            : null;

    /// <summary>The file name a catalog URL ends in, which names the file served under <c>catalog/files</c>.</summary>
    public static string CatalogFileName(string url) => url[(url.LastIndexOf('/') + 1)..];
}

public sealed class LauncherSeed
{
    public string Environment { get; init; } = "local";

    public bool DraslEnabled { get; init; } = true;

    public DateTimeOffset UpdatedAt { get; init; } = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The launcher configuration of the manifest; its <c>version</c> is the manifest version.</summary>
    public JsonElement Configuration { get; init; }

    public List<CatalogServer> Servers { get; init; } = [];

    public List<CatalogModpack> Modpacks { get; init; } = [];

    /// <summary>Configurations every signed-in player gets with the personal manifest.</summary>
    public List<LauncherConfiguration> Configurations { get; init; } = [];
}

/// <summary>A catalog server; one with a required role is private and open only to players holding it; one with players listed is seen by all and open only to them.</summary>
public sealed record CatalogServer(
    string ServerKey,
    string DisplayName,
    string Address,
    string Status = "active",
    string? Modpack = null,
    string? RequiredRole = null,
    string Description = "",
    int Online = 0,
    int Slots = 0,
    double Rating = 0,
    List<string>? Tags = null,
    List<string>? Players = null);

/// <summary>A catalog modpack; its files are the content API's packages with the same content key (fetched with a download ticket).</summary>
public sealed record CatalogModpack(
    string ContentKey,
    string DisplayName,
    string Version,
    string Loader = "vanilla",
    string Description = "",
    double Rating = 0,
    List<string>? Tags = null);

/// <summary>A skin or cape of the catalog, in the shape the catalog serves it; <c>colors</c> draw its PNG.</summary>
public sealed record CatalogCustomization(
    string ContentKey,
    string DisplayName,
    string Version,
    List<CatalogCustomizationFile> Files,
    JsonElement Manifest,
    List<string>? Colors = null,
    string Description = "");

public sealed record CatalogCustomizationFile(string Path, string Url);

public sealed record LauncherConfiguration(string Scope, string ConfigKey, int Version, JsonElement Configuration);

public sealed record CatalogFile(string Name, string ContentType, byte[] Bytes, string Sha256)
{
    public static CatalogFile Of(string name, string contentType, byte[] bytes) =>
        new(name, contentType, bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
}

public sealed record DraslLink(Guid PlayerUuid, string PlayerName, DateTimeOffset LinkedAt, DateTimeOffset LastSyncedAt);

public sealed record MinecraftSession(string AccessToken, string ClientToken, Guid PlayerId, Guid PlayerUuid, string PlayerName, DateTimeOffset IssuedAt);

/// <summary>Skins (64x64) and capes (64x32) as RGBA PNGs, drawn in flat colours over the Minecraft texture layout.</summary>
file static class PngImage
{
    /// <summary>Colours: skin, shirt, trousers, eyes.</summary>
    public static byte[] Skin(IReadOnlyList<string> colors)
    {
        byte[] pixels = new byte[64 * 64 * 4];
        uint skin = Color(colors, 0, 0xC68642FF), shirt = Color(colors, 1, 0x2E86DEFF), trousers = Color(colors, 2, 0x34495EFF), eyes = Color(colors, 3, 0x1E3A8AFF);
        Fill(pixels, 64, 0, 0, 32, 16, skin);
        Fill(pixels, 64, 0, 16, 16, 16, trousers);
        Fill(pixels, 64, 16, 16, 24, 16, shirt);
        Fill(pixels, 64, 40, 16, 16, 16, shirt);
        Fill(pixels, 64, 16, 48, 16, 16, trousers);
        Fill(pixels, 64, 32, 48, 16, 16, shirt);
        Fill(pixels, 64, 44, 28, 12, 4, skin);
        Fill(pixels, 64, 36, 60, 12, 4, skin);
        Fill(pixels, 64, 9, 12, 2, 1, 0xFFFFFFFF);
        Fill(pixels, 64, 13, 12, 2, 1, 0xFFFFFFFF);
        Fill(pixels, 64, 10, 12, 1, 1, eyes);
        Fill(pixels, 64, 13, 12, 1, 1, eyes);
        Fill(pixels, 64, 11, 14, 2, 1, 0x6B3A2AFF);
        return Encode(64, 64, pixels);
    }

    /// <summary>Colours: cloth, stripe.</summary>
    public static byte[] Cape(IReadOnlyList<string> colors)
    {
        byte[] pixels = new byte[64 * 32 * 4];
        uint cloth = Color(colors, 0, 0xC0392BFF), stripe = Color(colors, 1, 0xF1C40FFF);
        Fill(pixels, 64, 0, 0, 22, 17, cloth);
        Fill(pixels, 64, 1, 8, 10, 2, stripe);
        Fill(pixels, 64, 12, 8, 10, 2, stripe);
        return Encode(64, 32, pixels);
    }

    private static uint Color(IReadOnlyList<string> colors, int index, uint fallback) =>
        index < colors.Count && colors[index].TrimStart('#') is { Length: 6 } hex && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint rgb)
            ? rgb << 8 | 0xFF
            : fallback;

    private static void Fill(byte[] pixels, int width, int x, int y, int w, int h, uint rgba)
    {
        for (int row = y; row < y + h; row++)
        {
            for (int column = x; column < x + w; column++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(pixels.AsSpan((row * width + column) * 4), rgba);
            }
        }
    }

    private static byte[] Encode(int width, int height, byte[] rgba)
    {
        using MemoryStream rows = new();
        using (ZLibStream zlib = new(rows, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(rgba, y * width * 4, width * 4);
            }
        }

        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        using MemoryStream png = new();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        uint crc = 0xFFFFFFFF;
        foreach (byte value in chunk.AsSpan(4, data.Length + 4))
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
        png.Write(chunk);
    }
}
