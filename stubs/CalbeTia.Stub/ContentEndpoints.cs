// Stand-in for the FT Content API (see Program.cs): appearance, join attestation, world sessions, download tickets and cloud saves.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace CalbeTia.Stub;

public static class ContentEndpoints
{
    private const string CallerKey = "content.caller";
    private const int MaxSkinBytes = 256 * 1024;
    private const int MaxWorldSessions = 10;
    private const int MaxRelayMetadataBytes = 4096;
    private const int MaxSaves = 5;
    private const long MaxSaveBytes = 100L * 1024 * 1024;
    private const long MaxCloudBytes = 200L * 1024 * 1024;
    private static readonly string[] DeniedFileNameWords = ["xray", "wurst"];
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static void Map(WebApplication app)
    {
        // Zips the seeded packages now: a seed whose hash or size is off stops the start.
        _ = app.Services.GetRequiredService<StubState>().ContentPackages;

        RouteGroupBuilder me = app.MapGroup("/api/v1/content/me").AddEndpointFilter(RequireCaller);
        me.MapGet("/appearance", (HttpContext http, StubState state) => ChangeAppearance(http, state, _ => null));
        me.MapPut("/appearance/skin", PutSkin);
        me.MapDelete("/appearance/skin", (HttpContext http, StubState state) =>
            ChangeAppearance(http, state, appearance => Done(() => state.SetSkin(appearance, null, "classic", null, null))));
        me.MapPut("/appearance/cape", PutCape);
        me.MapDelete("/appearance/cape", (HttpContext http, StubState state) =>
            ChangeAppearance(http, state, appearance => Done(() => (appearance.CapeUrl, appearance.CapeContentKey) = (null, null))));
        me.MapPost("/servers/{serverKey}/join-attestation", Attest);
        me.MapPost("/world-sessions", PublishWorldSession);
        me.MapDelete("/world-sessions/{key}", RevokeWorldSession);
        me.MapGet("/world-sessions/invited", InvitedWorldSessions);
        me.MapPost("/download-tickets", IssueDownloadTicket);

        app.MapGet("/api/v1/content/files/skins/{id}.png", (string id, StubState state) =>
        {
            lock (state.Sync)
            {
                return state.SkinFiles.TryGetValue(id, out byte[]? png)
                    ? Results.File(png, "image/png")
                    : Problem(404, "not_found", "Файл скина не найден.");
            }
        });
        app.MapGet("/api/v1/content/files/packages/{fileName}", (string fileName, StubState state) =>
            state.ContentPackages.FirstOrDefault(package => package.Url.EndsWith("/" + fileName, StringComparison.Ordinal)) is { } found
                ? Results.File(found.Bytes, "application/zip", found.FileName)
                : Problem(404, "not_found", "Файл контента не найден."));

        RouteGroupBuilder saves = app.MapGroup("/api/v1/player/cloud-saves").AddEndpointFilter(RequireCaller);
        saves.MapGet("", ListCloudSaves);
        saves.MapPost("", UploadCloudSave);
        saves.MapGet("/{id:guid}/download", DownloadCloudSave);
        saves.MapDelete("/{id:guid}", DeleteCloudSave);
    }

    private static async ValueTask<object?> RequireCaller(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        HttpContext http = context.HttpContext;
        if (http.RequestServices.GetRequiredService<StubState>().Caller(http.Request) is not { } player)
        {
            return Problem(401, "unauthorized", "Сессия CalbeTia истекла. Войдите заново.");
        }

        http.Items[CallerKey] = player;
        return await next(context);
    }

    private static Player Caller(HttpContext http) => (Player)http.Items[CallerKey]!;

    private static IResult Problem(int status, string code, string title) =>
        Results.Json(new { title, status, code }, StubState.Json, "application/problem+json", status);

    private static IResult? Done(Action action)
    {
        action();
        return null;
    }

    private static string? Absolute(HttpRequest request, string? url) =>
        url is null || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : StubState.BaseUrl(request) + "/" + url.TrimStart('/');

    /// <summary>Applies a change to the caller's appearance under the lock: the change's error, or the appearance after it.</summary>
    private static IResult ChangeAppearance(HttpContext http, StubState state, Func<Appearance, IResult?> change)
    {
        lock (state.Sync)
        {
            Appearance appearance = state.AppearanceOf(Caller(http).Id);
            return change(appearance) ?? Results.Json(new
            {
                appearance.SkinSource,
                appearance.SkinModel,
                SkinUrl = Absolute(http.Request, appearance.SkinUrl),
                appearance.SkinContentKey,
                CapeUrl = Absolute(http.Request, appearance.CapeUrl),
                appearance.CapeContentKey,
            }, StubState.Json);
        }
    }

    private static IResult PutSkin(HttpContext http, StubState state, SkinRequest body)
    {
        switch (body.Source?.ToLowerInvariant())
        {
            case "upload":
                if (body.Model is not ("classic" or "slim"))
                {
                    return Problem(400, "invalid_skin_model", "Модель скина должна быть classic или slim.");
                }

                if (SkinImageProblem(body.ImageBase64, out byte[] png) is { } problem)
                {
                    return problem;
                }

                return ChangeAppearance(http, state, appearance => Done(() => state.SetSkin(appearance, "custom", body.Model, null, null, png)));
            case "catalog":
                if (state.FindCustomization(body.ContentKey) is not { } skin)
                {
                    return Problem(404, "content_not_found", "Такого скина нет в каталоге CalbeTia.");
                }

                return skin.Slot != "skin"
                    ? Problem(400, "content_not_a_skin", "Этот предмет каталога — не скин.")
                    : ChangeAppearance(http, state, appearance =>
                        Done(() => state.SetSkin(appearance, "catalog", skin.SkinModel is "slim" ? "slim" : "classic", skin.Url, skin.ContentKey)));
            case "minecraft":
                return body.MinecraftName is not { } name || !Regex.IsMatch(name, "^[A-Za-z0-9_]{3,16}$")
                    ? Problem(400, "invalid_minecraft_name", "Ник Minecraft — от 3 до 16 латинских букв, цифр и знаков «_».")
                    : Problem(422, "minecraft_skin_unavailable", "Скин из аккаунта Minecraft сейчас недоступен: нет связи с серверами Mojang. Загрузите файл скина или выберите скин из каталога.");
            default:
                return Problem(400, "invalid_skin_source", "Источник скина должен быть upload, catalog или minecraft.");
        }
    }

    /// <summary>A problem unless the text is a base64 PNG of 64x64 or 64x32 (the size its IHDR chunk gives).</summary>
    private static IResult? SkinImageProblem(string? imageBase64, out byte[] png)
    {
        png = [];
        try
        {
            png = Convert.FromBase64String(imageBase64 ?? string.Empty);
        }
        catch (FormatException)
        {
            return Problem(400, "invalid_skin_image", "Файл скина повреждён: это не PNG.");
        }

        if (png.Length > MaxSkinBytes)
        {
            return Problem(413, "skin_too_large", "Файл скина слишком большой (больше 256 КБ).");
        }

        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(PngSignature) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
        {
            return Problem(400, "invalid_skin_image", "Файл скина повреждён: это не PNG.");
        }

        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        return width == 64 && height is 64 or 32
            ? null
            : Problem(400, "invalid_skin_size", $"Скин должен быть 64×64 или 64×32 пикселя, а этот — {width}×{height}.");
    }

    private static IResult PutCape(HttpContext http, StubState state, CapeRequest body)
    {
        if (state.FindCustomization(body.ContentKey) is not { } cape)
        {
            return Problem(404, "content_not_found", "Такого плаща нет в каталоге CalbeTia.");
        }

        return cape.Slot != "cape"
            ? Problem(400, "content_not_a_cape", "Этот предмет каталога — не плащ.")
            : ChangeAppearance(http, state, appearance => Done(() => (appearance.CapeUrl, appearance.CapeContentKey) = (cape.Url, cape.ContentKey)));
    }

    /// <summary>Allowed unless a mod's file name holds a denied word; those files are the unexpected ones.</summary>
    private static IResult Attest(string serverKey, AttestationRequest body)
    {
        if (body.Files is null || body.Files.Any(file => string.IsNullOrWhiteSpace(file.Name)))
        {
            return Problem(400, "invalid_request", "Список файлов сборки пуст или неполон.");
        }

        string[] unexpected = body.Files
            .Select(file => file.Name!)
            .Where(name => DeniedFileNameWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        return Results.Json(new { Allowed = unexpected.Length == 0, Policy = "denylist", UnexpectedFiles = unexpected, MissingContent = Array.Empty<string>() }, StubState.Json);
    }

    private static IResult PublishWorldSession(HttpContext http, StubState state, WorldSessionRequest body)
    {
        JsonElement relay;
        try
        {
            if (body.RelayMetadata is null || Encoding.UTF8.GetByteCount(body.RelayMetadata) > MaxRelayMetadataBytes)
            {
                throw new JsonException();
            }

            using JsonDocument document = JsonDocument.Parse(body.RelayMetadata);
            relay = document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : throw new JsonException();
        }
        catch (JsonException)
        {
            return Problem(400, "invalid_relay_metadata", "Сведения о мире — JSON-объект не больше 4 КБ.");
        }

        if (body.ExpiresAt is not { } expiresAt || expiresAt <= DateTimeOffset.UtcNow)
        {
            return Problem(400, "invalid_expiry", "Срок сессии должен быть в будущем.");
        }

        Player host = Caller(http);
        lock (state.Sync)
        {
            state.WorldSessions.RemoveAll(session => session.ExpiresAt <= DateTimeOffset.UtcNow);
            if (state.WorldSessions.Count(session => session.HostPlayerId == host.Id) >= MaxWorldSessions)
            {
                return Problem(409, "world_session_limit_reached", "Открыто уже 10 серверов для друзей.");
            }

            WorldSession created = new("ws_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), host.Id,
                (body.Friends ?? []).Where(id => id != host.Id).Distinct().ToList(), relay, expiresAt);
            state.WorldSessions.Add(created);
            return Results.Json(new { WorldSessionKey = created.Key, created.HostPlayerId, created.ExpiresAt }, StubState.Json, statusCode: 201);
        }
    }

    private static IResult RevokeWorldSession(HttpContext http, StubState state, string key)
    {
        lock (state.Sync)
        {
            return state.WorldSessions.RemoveAll(session => session.Key == key && session.HostPlayerId == Caller(http).Id) > 0
                ? Results.NoContent()
                : Problem(404, "world_session_not_found", "Такой сессии сервера нет.");
        }
    }

    private static IResult InvitedWorldSessions(HttpContext http, StubState state)
    {
        Guid me = Caller(http).Id;
        lock (state.Sync)
        {
            return Results.Json(state.WorldSessions
                .Where(session => session.ExpiresAt > DateTimeOffset.UtcNow && session.Invited.Contains(me))
                .Select(session => new
                {
                    WorldSessionKey = session.Key,
                    session.HostPlayerId,
                    HostDisplayName = state.FindPlayer(session.HostPlayerId)?.DisplayName ?? string.Empty,
                    session.RelayMetadata,
                    session.ExpiresAt,
                })
                .ToList(), StubState.Json);
        }
    }

    /// <summary>A ticket for one published package version (the newest when none is named): where to fetch it and its hash.</summary>
    private static IResult IssueDownloadTicket(HttpContext http, StubState state, TicketRequest body)
    {
        ContentPackage? package = state.ContentPackages
            .Where(item => string.Equals(item.Type, body.Type, StringComparison.OrdinalIgnoreCase)
                           && item.ContentKey == body.ContentKey
                           && (string.IsNullOrEmpty(body.Version) || item.Version == body.Version))
            .OrderByDescending(item => Version.TryParse(item.Version, out Version? parsed) ? parsed : new Version(0, 0))
            .FirstOrDefault();
        return package is null
            ? Problem(404, "content_not_found", "Такой версии контента нет.")
            : Results.Json(new
            {
                DownloadUrl = Absolute(http.Request, package.Url),
                ArtifactSha256 = package.Sha256.ToLowerInvariant(),
                Decryption = (object?)null,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15),
            }, StubState.Json);
    }

    private static IResult ListCloudSaves(HttpContext http, StubState state)
    {
        Guid me = Caller(http).Id;
        lock (state.Sync)
        {
            List<CloudSave> mine = state.CloudSaves.Where(save => save.OwnerId == me).OrderByDescending(save => save.UpdatedAt).ToList();
            return Results.Json(new
            {
                Enabled = true,
                Quota = new { MaxSaves, MaxSaveBytes, MaxBytes = MaxCloudBytes, UsedSaves = mine.Count, UsedBytes = mine.Sum(save => (long)save.Bytes.Length) },
                Saves = mine.Select(SaveView),
            }, StubState.Json);
        }
    }

    private static object SaveView(CloudSave save) =>
        new { save.Id, save.WorldName, save.BuildName, save.MinecraftVersion, SizeBytes = save.Bytes.Length, save.Sha256, save.UpdatedAt };

    private static async Task<IResult> UploadCloudSave(HttpContext http, StubState state, string? world, string? build, string? version, Guid? replaces)
    {
        if (string.IsNullOrWhiteSpace(world))
        {
            return Problem(400, "invalid_request", "Не указано имя мира.");
        }

        if (http.Request.ContentLength > MaxSaveBytes)
        {
            return Problem(413, "cloud_save_too_large", "Мир слишком большой для облака.");
        }

        http.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = MaxSaveBytes;
        using MemoryStream body = new();
        try
        {
            await http.Request.Body.CopyToAsync(body, http.RequestAborted);
        }
        catch (BadHttpRequestException error) when (error.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Problem(413, "cloud_save_too_large", "Мир слишком большой для облака.");
        }

        byte[] bytes = body.ToArray();
        if (!IsWorldArchive(bytes))
        {
            return Problem(400, "cloud_save_not_a_world", "Архив не похож на мир Minecraft: в нём нет level.dat.");
        }

        Guid me = Caller(http).Id;
        lock (state.Sync)
        {
            List<CloudSave> mine = state.CloudSaves.Where(save => save.OwnerId == me).ToList();
            CloudSave? replaced = replaces is null ? null : mine.FirstOrDefault(save => save.Id == replaces);
            if (replaces is not null && replaced is null)
            {
                return Problem(404, "cloud_save_not_found", "Этого мира в облаке уже нет.");
            }

            if (mine.Count - (replaced is null ? 0 : 1) >= MaxSaves)
            {
                return Problem(409, "cloud_save_slots_full", "В облаке уже максимум миров.");
            }

            if (mine.Sum(save => (long)save.Bytes.Length) - (replaced?.Bytes.Length ?? 0) + bytes.Length > MaxCloudBytes)
            {
                return Problem(409, "cloud_save_quota_full", "Место в облаке закончилось.");
            }

            if (replaced is not null)
            {
                state.CloudSaves.Remove(replaced);
            }

            CloudSave save = new(Guid.NewGuid(), me, world.Trim(), NullIfBlank(build), NullIfBlank(version), bytes,
                Convert.ToHexStringLower(SHA256.HashData(bytes)), DateTimeOffset.UtcNow);
            state.CloudSaves.Add(save);
            return Results.Json(SaveView(save), StubState.Json, statusCode: 201);
        }
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static bool IsWorldArchive(byte[] bytes)
    {
        try
        {
            using ZipArchive archive = new(new MemoryStream(bytes), ZipArchiveMode.Read);
            return archive.Entries.Any(entry => entry.Name == "level.dat");
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static IResult DownloadCloudSave(HttpContext http, StubState state, Guid id)
    {
        lock (state.Sync)
        {
            if (state.CloudSaves.FirstOrDefault(save => save.Id == id && save.OwnerId == Caller(http).Id) is not { } save)
            {
                return Problem(404, "cloud_save_not_found", "Этого мира в облаке уже нет.");
            }

            http.Response.Headers["X-Content-SHA256"] = save.Sha256;
            return Results.File(save.Bytes, "application/zip", save.WorldName + ".zip");
        }
    }

    private static IResult DeleteCloudSave(HttpContext http, StubState state, Guid id)
    {
        lock (state.Sync)
        {
            return state.CloudSaves.RemoveAll(save => save.Id == id && save.OwnerId == Caller(http).Id) > 0
                ? Results.NoContent()
                : Problem(404, "cloud_save_not_found", "Этого мира в облаке уже нет.");
        }
    }

    private sealed record SkinRequest(string? Source, string? ImageBase64, string? Model, string? ContentKey, string? MinecraftName);

    private sealed record CapeRequest(string? ContentKey);

    private sealed record AttestationRequest(List<AttestedFile>? Files);

    private sealed record AttestedFile(string? Name, string? Sha256);

    private sealed record WorldSessionRequest(List<Guid>? Friends, string? RelayMetadata, DateTimeOffset? ExpiresAt);

    private sealed record TicketRequest(string? Type, string? ContentKey, string? Version);
}
