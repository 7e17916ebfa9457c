/*
 * Keeps the current account's avatar bitmap. A stored picture in the app root's avatars folder,
 * named by account id, is preferred; otherwise the head is rendered from the skin URL the
 * appearance service returns. RefreshAsync is the one place that recomputes Current and
 * HasCustomAvatar and raises AvatarChanged. Setting, clearing, a switch to another account and the
 * first EnsureLoadedAsync all go through it. Decode and download failures of the caught kinds
 * leave a null avatar rather than throwing out of a refresh.
 */
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SyneNix.App.Services.Auth;
using SyneNix.App.Services.Images;
using SyneNix.Core.Services.Appearance;
using SyneNix.Infrastructure.Persistence.Storage;
using System.Net.Http;

namespace SyneNix.App.Services.Appearance;

/// <summary>The active player's avatar: a custom picture stored for the account or, when the player
/// has none, the face of their Minecraft skin fetched through the appearance service.</summary>
public sealed class PlayerAvatarService
{
    /// <summary>The largest picture file accepted as a source.</summary>
    public const long MaxSourceBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Each 8x8 skin face pixel becomes a 16x16 block, so the fallback head is 128x128, the same
    /// width custom pictures are decoded to.
    /// </summary>
    private const int SkinHeadScale = 16;
    private readonly IAccountSessionService _sessions;
    private readonly IPlayerAppearanceService _appearance;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppPaths _paths;
    /// <summary>
    /// The account the last refresh ran for; it is compared with the session to detect account
    /// switches.
    /// </summary>
    private Guid? _accountId;
    /// <summary>
    /// Set after the first completed refresh; together with _accountId it makes EnsureLoadedAsync
    /// skip repeat loads for the same account.
    /// </summary>
    private bool _loaded;

    public PlayerAvatarService(
        IAccountSessionService sessions,
        IPlayerAppearanceService appearance,
        IHttpClientFactory httpClientFactory,
        AppPaths paths)
    {
        _sessions = sessions;
        _appearance = appearance;
        _httpClientFactory = httpClientFactory;
        _paths = paths;
        _sessions.SessionChanged += (_, _) =>
        {
            // Only a change of account triggers a refresh, so session events for the same account
            // are ignored. The refresh is dispatched to the UI thread and not awaited.
            if (_sessions.Current?.AccountId != _accountId)
            {
                Dispatcher.UIThread.InvokeAsync(() => RefreshAsync(CancellationToken.None));
            }
        };
    }

    public event EventHandler? AvatarChanged;

    /// <summary>The avatar to show: the custom picture, else the skin's face, else null.</summary>
    public Bitmap? Current { get; private set; }

    public bool HasCustomAvatar { get; private set; }

    /// <summary>
    /// Null when no one is signed in. SetCustomAsync reports that as an error, and a refresh treats
    /// it as having no custom picture. The N format writes the id as 32 hex digits without hyphens.
    /// </summary>
    private string? CustomPath => _sessions.Current is { } s
        ? Path.Combine(_paths.Root, "avatars", $"{s.AccountId:N}.png")
        : null;

    /// <summary>Loads the avatar once per account; later calls are no-ops.</summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken)
        => _loaded && _accountId == _sessions.Current?.AccountId
            ? Task.CompletedTask
            : RefreshAsync(cancellationToken);

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // The account is captured before any await. HasCustomAvatar is reset, so a failed decode
        // leaves it false.
        _accountId = _sessions.Current?.AccountId;
        Bitmap? bitmap = null;
        HasCustomAvatar = false;

        // A custom file that exists but fails to decode falls through to the skin head, with
        // HasCustomAvatar still false.
        if (CustomPath is { } path && File.Exists(path))
        {
            bitmap = TryDecode(path, 128);
            HasCustomAvatar = bitmap is not null;
        }

        // When signed out there is no skin lookup, so Current becomes null.
        if (bitmap is null && _sessions.Current is not null)
        {
            bitmap = await SkinHeadAsync(cancellationToken);
        }

        // Listeners are notified on every refresh, even when the bitmap ends up null.
        Current = bitmap;
        _loaded = true;
        AvatarChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stores a picked picture as the account's avatar; returns what went wrong, or null.</summary>
    public async Task<string?> SetCustomAsync(string sourcePath, CancellationToken cancellationToken)
    {
        // Without a session there is no file path, so a localized message is returned and nothing
        // is written.
        if (CustomPath is not { } path)
        {
            return SyneNix.Core.Localization.Loc.T("Войдите в аккаунт, чтобы поставить свой снимок.");
        }

        try
        {
            // The picked file is decoded under the 5,242,880-byte cap and the pixel limit, scaled
            // to width 128, and saved over the account's .png path.
            using var bitmap = ImageSafety.DecodeFileToWidth(sourcePath, MaxSourceBytes, 128, ImageSafety.PlayerPictures, ImageSafety.MaxPixels);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            bitmap.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only file, permission and invalid-data errors become a returned message; other
            // exceptions propagate to the caller.
            return ex.Message;
        }

        // The refresh runs only after a successful save, so Current then shows the new picture.
        await RefreshAsync(cancellationToken);
        return null;
    }

    public async Task ClearCustomAsync(CancellationToken cancellationToken)
    {
        // Deletion is skipped when signed out or when no file exists; the refresh still runs and
        // falls back to the skin head.
        if (CustomPath is { } path && File.Exists(path))
        {
            File.Delete(path);
        }

        await RefreshAsync(cancellationToken);
    }

    private async Task<Bitmap?> SkinHeadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var result = await _appearance.GetAsync(cancellationToken);
            if (!result.Success)
            {
                // An unsuccessful appearance lookup gives no avatar instead of an error.
                return null;
            }

            HttpClient http = _httpClientFactory.CreateClient(nameof(PlayerAvatarService));
            // The 15-second timeout bounds the skin download on this client.
            http.Timeout = TimeSpan.FromSeconds(15);
            byte[]? png = await Images.TextureDownload.GetPngAsync(
                http,
                result.Appearance?.SkinUrl,
                cancellationToken);
            // A missing skin gives null bytes and so no avatar. RenderHead also returns null for
            // textures that are not 64 wide and 32 or 64 tall.
            return png is null ? null : SkinTextures.RenderHead(png, SkinHeadScale);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or ArgumentException or NotSupportedException
            or System.Text.Json.JsonException or InvalidDataException)
        {
            // Network, JSON and decode failures end as no avatar. A TaskCanceledException is
            // caught too, so a cancelled refresh still sets Current to null and raises
            // AvatarChanged.
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of throwing for the listed read and decode errors, so RefreshAsync can
    /// fall back to the skin head.
    /// </summary>
    private static Bitmap? TryDecode(string path, int width)
    {
        try
        {
            return ImageSafety.DecodeFileToWidth(path, MaxSourceBytes, width,
                ImageSafety.PlayerPictures, ImageSafety.MaxPixels);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException or NotSupportedException
            or InvalidDataException)
        {
            return null;
        }
    }
}
