/*
 * Shows the signed-in player's current skin and cape and the catalog they can equip, and lets them
 * upload a PNG, copy a skin from a Minecraft account name, reset the skin or remove the cape.
 * Every command runs through RunAsync, which clears the status and hands the work to the base
 * class's RunBusyAsync. Each service call returns an AppearanceResult, and ApplyResultAsync turns
 * it into descriptions, selection flags on catalog items and rendered previews. A refresh loads
 * the current appearance first, then rebuilds the catalog, then starts thumbnail rendering without
 * awaiting it. An account change clears all player-bound state on the UI thread.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Appearance;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.Images;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Appearance;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Players view and choose their skin and cape.</summary>
public partial class AppearanceViewModel : PageViewModelBase
{
    /// <summary>
    /// Pixel multiplier for the two large previews; catalog thumbnails use 4 instead.
    /// </summary>
    private const int PreviewScale = 8;

    private readonly IPlayerAppearanceService _appearance;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PlayerAvatarService _avatars;
    /// <summary>
    /// Becomes true only after a catalog load succeeds, so ShowSkinsEmpty stays false while loading
    /// or after a catalog error.
    /// </summary>
    private bool _catalogLoaded;
    private readonly IDialogService? _dialogs;

    public ObservableCollection<AppearanceCatalogItemViewModel> Skins { get; } = new();

    public ObservableCollection<AppearanceCatalogItemViewModel> Capes { get; } = new();

    /// <summary>
    /// Lets the view pick a PNG for an upload without knowing storage details. Returns <c>null</c>
    /// when the player cancelled; completing with an empty array means a file was chosen but it
    /// wasn’t suitable.
    /// </summary>
    public Func<Task<byte[]?>>? PickSkinFile { get; set; }

    [ObservableProperty] public partial Bitmap? SkinPreview { get; protected set; }
    [ObservableProperty] public partial Bitmap? CapePreview { get; protected set; }
    [ObservableProperty] public partial string SkinDescription { get; protected set; } = Loc.T("Скин по умолчанию");
    [ObservableProperty] public partial string CapeDescription { get; protected set; } = Loc.T("Плащ не выбран");
    [ObservableProperty] public partial string? StatusMessage { get; protected set; }
    [ObservableProperty] public partial string? CatalogErrorMessage { get; protected set; }
    [ObservableProperty] public partial string MinecraftName { get; set; } = string.Empty;
    [ObservableProperty] public partial bool UseSlimModel { get; set; }

    /// <summary>
    /// Computed, so OnCapePreviewChanged at the end of the class raises its change notification.
    /// </summary>
    public bool HasCape => CapePreview is not null;

    public bool HasSkins => Skins.Count > 0;

    /// <summary>
    /// Computed from a field, a collection and a property, so every place that changes one of these
    /// raises this name by hand.
    /// </summary>
    public bool ShowSkinsEmpty => _catalogLoaded && !HasSkins && string.IsNullOrEmpty(CatalogErrorMessage);

    public bool HasCapes => Capes.Count > 0;

    /// <summary>
    /// Set false only by a failure carrying the one error code checked in ApplyResultAsync; any
    /// success sets it back to true.
    /// </summary>
    [ObservableProperty] public partial bool CanRetry { get; private set; } = true;

    public AppearanceViewModel(
        IPlayerAppearanceService appearance,
        IHttpClientFactory httpClientFactory,
        global::SyneNix.Core.Services.Auth.ICurrentAccountProvider? account = null,
        PlayerAvatarService? avatars = null,
        IDialogService? dialogs = null)
    {
        _dialogs = dialogs;
        // May still be null here, which is why ApplyResultAsync checks it before refreshing the
        // avatar.
        _avatars = avatars!;
        _appearance = appearance;
        _httpClientFactory = httpClientFactory;
        Title = Loc.T("Скин и плащ");
        if (account is not null)
        {
            account.AccountChanged += (_, _) =>
            {
                // Posting to the dispatcher makes the collection clears and bound property changes
                // run on the UI thread.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(ResetForAccountChange);
            };
        }
    }

    /// <summary>Drops everything bound to the previously signed-in player when a new account is installed.</summary>
    public void ResetForAccountChange()
    {
        Skins.Clear();
        Capes.Clear();
        SkinPreview = null;
        CapePreview = null;
        SkinDescription = Loc.T("Скин по умолчанию");
        CapeDescription = Loc.T("Плащ не выбран");
        StatusMessage = null;
        MinecraftName = string.Empty;
        // These computed properties don't notify on their own, so they are raised after the
        // collections are cleared.
        OnPropertyChanged(nameof(HasSkins));
        OnPropertyChanged(nameof(ShowSkinsEmpty));
        OnPropertyChanged(nameof(HasCapes));
    }

    /// <summary>Design-time only.</summary>
    protected AppearanceViewModel()
    {
        // Leaves the services null, which is why the commands check _appearance and RenderAsync
        // checks the factory.
        Title = Loc.T("Скин и плащ");
    }

    /// <summary>
    /// Every activation reloads both the current appearance and the catalog.
    /// </summary>
    public override Task ActivateAsync(CancellationToken cancellationToken)
        => RefreshAsync(cancellationToken);

    [RelayCommand]
    private Task RefreshAsync(CancellationToken cancellationToken) => RunAsync(async token =>
    {
        if (_appearance is null)
        {
            return;
        }

        CatalogErrorMessage = null;
        _catalogLoaded = false;
        // Hides the empty-catalog hint while the new load is in progress.
        OnPropertyChanged(nameof(ShowSkinsEmpty));
        var result = await _appearance.GetAsync(token);
        // If GetAsync throws, the catalog step below never runs and RunAsync deals with the
        // exception.
        await ApplyResultAsync(result, successMessage: null, token);

        try
        {
            var catalog = await _appearance.GetCatalogAsync(token);
            Skins.Clear();
            Capes.Clear();
            foreach (var item in catalog)
            {
                (item.Slot == "cape" ? Capes : Skins).Add(new AppearanceCatalogItemViewModel(item, this));
            }

            OnPropertyChanged(nameof(HasSkins));
            OnPropertyChanged(nameof(ShowSkinsEmpty));
            OnPropertyChanged(nameof(HasCapes));
            _catalogLoaded = true;
            // Raised again because the earlier notification ran while _catalogLoaded was still
            // false.
            OnPropertyChanged(nameof(ShowSkinsEmpty));
            // Thumbnails render in the background with the same token; the command completes once
            // the lists are filled.
            _ = LoadCatalogPreviewsAsync(token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            CatalogErrorMessage = Loc.T("Каталог скинов и плащей сейчас недоступен. ") + UserFacingError.Describe(ex);
        }
    }, cancellationToken);

    /// <summary>Asks the player before changing their appearance for everyone on the network.</summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirmText, bool isDanger = false)
        => _dialogs is null || await _dialogs.ConfirmAsync(title, message, confirmText, isDanger: isDanger);

    [RelayCommand]
    private Task UploadSkinAsync(CancellationToken cancellationToken) => RunAsync(async token =>
    {
        if (_appearance is null || PickSkinFile is null)
        {
            return;
        }

        // Follows the PickSkinFile contract: null means cancelled, an empty array means the file
        // was unsuitable.
        var png = await PickSkinFile();
        if (png is null)
        {
            return; // The player cancelled; that isn’t an error.
        }

        if (png.Length == 0)
        {
            ErrorMessage = Loc.T("Файл скина должен быть PNG размером до 64 КБ.");
            return;
        }

        var header = ImageSafety.ReadHeader(png);
        // Only a PNG 64 pixels wide and 32 or 64 high passes; for example 64 × 32 is accepted and
        // 128 × 128 is rejected.
        if (header is null || header.Kind != ImageKind.Png || header.Width != 64 || header.Height is not (32 or 64))
        {
            ErrorMessage = Loc.T("Скин — это картинка PNG 64 × 64 или 64 × 32 пикселя до 64 КБ.");
            return;
        }

        if (!await ConfirmAsync(
                Loc.T("Загрузить этот скин?"),
                Loc.F("Скин заменит текущий и будет виден всем игрокам на серверах CalbeTia. Модель: {0}.", UseSlimModel ? Loc.T("тонкие руки") : Loc.T("обычная")),
                Loc.T("Загрузить")))
        {
            return;
        }

        // The slim checkbox maps to the model name "slim" or "classic".
        var result = await _appearance.SetSkinFromFileAsync(png, UseSlimModel ? "slim" : "classic", token);
        await ApplyResultAsync(result, Loc.T("Скин загружен."), token);
    }, cancellationToken);

    [RelayCommand]
    private Task ImportMinecraftSkinAsync(CancellationToken cancellationToken) => RunAsync(async token =>
    {
        if (_appearance is null)
        {
            return;
        }

        // A name of only whitespace is rejected; every later use trims it.
        if (string.IsNullOrWhiteSpace(MinecraftName))
        {
            ErrorMessage = Loc.T("Введите ник официального аккаунта Minecraft.");
            return;
        }

        if (!await ConfirmAsync(
                Loc.F("Взять скин игрока {0}?", MinecraftName.Trim()),
                Loc.T("Скин этого официального аккаунта Minecraft заменит ваш текущий скин."),
                Loc.T("Заменить скин")))
        {
            return;
        }

        var result = await _appearance.SetSkinFromMinecraftAccountAsync(MinecraftName.Trim(), token);
        await ApplyResultAsync(result, Loc.F("Скин игрока {0} установлен.", MinecraftName.Trim()), token);
    }, cancellationToken);

    [RelayCommand]
    private Task ResetSkinAsync(CancellationToken cancellationToken) => RunAsync(async token =>
    {
        // Marked as dangerous because the removed skin is not kept anywhere.
        if (_appearance is not null && await ConfirmAsync(
                Loc.T("Вернуть скин по умолчанию?"),
                Loc.T("Текущий скин будет снят. Чтобы вернуть его, загрузите файл скина заново."),
                Loc.T("Вернуть по умолчанию"),
                isDanger: true))
        {
            var result = await _appearance.ResetSkinAsync(token);
            await ApplyResultAsync(result, Loc.T("Возвращён скин по умолчанию."), token);
        }
    }, cancellationToken);

    [RelayCommand]
    private Task RemoveCapeAsync(CancellationToken cancellationToken) => RunAsync(async token =>
    {
        if (_appearance is not null && await ConfirmAsync(
                Loc.T("Снять плащ?"),
                Loc.T("Плащ можно будет снова выбрать в каталоге, если он вам доступен."),
                Loc.T("Снять плащ")))
        {
            var result = await _appearance.RemoveCapeAsync(token);
            await ApplyResultAsync(result, Loc.T("Плащ снят."), token);
        }
    }, cancellationToken);

    /// <summary>Equips an item from the catalog, depending on its slot.</summary>
    internal Task ApplyCatalogItemAsync(AppearanceCatalogItemViewModel item) => RunAsync(async token =>
    {
        if (_appearance is null)
        {
            return;
        }

        // The slot picks the service call by the same "cape" rule used to group the lists.
        var result = item.Slot == "cape"
            ? await _appearance.SetCapeAsync(item.ContentKey, token)
            : await _appearance.SetSkinFromCatalogAsync(item.ContentKey, token);

        await ApplyResultAsync(result, Loc.F("«{0}» установлен.", item.DisplayName), token);
    }, CancellationToken.None);

    private async Task ApplyResultAsync(AppearanceResult result, string? successMessage, CancellationToken cancellationToken)
    {
        // On failure the previous previews, descriptions and selection stay as they were; the
        // service's message is shown, or a generic one if it gave none.
        if (!result.Success || result.Appearance is null)
        {
            ErrorMessage = result.ErrorMessage ?? Loc.T("Не удалось изменить внешний вид.");
            CanRetry = result.ErrorCode != "drasl_integration_disabled";
            return;
        }

        CanRetry = true;
        var appearance = result.Appearance;
        // Only calls that change the look pass a success message, so a plain refresh never
        // triggers an avatar reload; the reload is not awaited.
        if (successMessage is not null && _avatars is not null)
        {
            _ = _avatars.RefreshAsync(CancellationToken.None); // Keep the Skin page’s avatar in step with the new look.
        }

        // "catalog" and "custom" gain a thin-arms suffix when the model is "slim"; any other
        // source, including null, shows the default-skin text.
        SkinDescription = appearance.SkinSource switch
        {
            "catalog" => Loc.T("Скин из каталога CalbeTia") + (appearance.SkinModel == "slim" ? Loc.T(" · тонкие руки") : string.Empty),
            "custom" => Loc.T("Свой скин") + (appearance.SkinModel == "slim" ? Loc.T(" · тонкие руки") : string.Empty),
            _ => Loc.T("Скин по умолчанию"),
        };
        CapeDescription = appearance.CapeUrl is null ? Loc.T("Плащ не выбран") : Loc.T("Плащ из каталога CalbeTia");

        foreach (var item in Skins.Concat(Capes))
        {
            // An item is selected when its key matches either the skin or the cape key, so both
            // lists are checked against both keys.
            item.IsSelected = item.ContentKey == appearance.SkinContentKey || item.ContentKey == appearance.CapeContentKey;
        }

        // The skin and cape previews download one after the other, each limited by the 15-second
        // client timeout.
        SkinPreview = await RenderAsync(
            appearance.SkinUrl,
            png => SkinTextures.RenderSkin(png, appearance.SkinModel == "slim", PreviewScale),
            cancellationToken);
        CapePreview = await RenderAsync(appearance.CapeUrl, png => SkinTextures.RenderCape(png, PreviewScale), cancellationToken);

        // A refresh passes null, which keeps the status RunAsync has already cleared; a change
        // appends a note about when the change shows in game.
        StatusMessage = successMessage is null
            ? StatusMessage
            : successMessage + Loc.T(" Изменения видны в игре при следующем входе на сервер.");
    }

    /// <summary>Renders the small previews beneath each catalog option.</summary>
    private async Task LoadCatalogPreviewsAsync(CancellationToken cancellationToken)
    {
        // Iterates a snapshot, so a refresh that clears the collections mid-loop cannot break the
        // enumeration.
        foreach (var item in Skins.Concat(Capes).ToArray())
        {
            item.Preview = await RenderAsync(
                item.PreviewUrl,
                png => item.Slot == "cape"
                    ? SkinTextures.RenderCape(png, 4)
                    : SkinTextures.RenderSkin(png, item.SkinModel == "slim", 4),
                cancellationToken);
        }
    }

    /// <summary>
    /// Returns null when there is no factory, when the download yields no PNG, or on one of the
    /// listed exceptions; any other exception propagates to the caller.
    /// </summary>
    private async Task<Bitmap?> RenderAsync(string? url, Func<byte[], Bitmap> render, CancellationToken cancellationToken)
    {
        if (_httpClientFactory is null)
        {
            return null;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(AppearanceViewModel));
            // The timeout is set on each newly created client before its first request.
            client.Timeout = TimeSpan.FromSeconds(15);
            var png = await TextureDownload.GetPngAsync(client, url, cancellationToken);
            return png is null ? null : render(png);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ArgumentException or InvalidOperationException or InvalidDataException)
        {
            return null; // A missing preview shouldn't stop the player choosing by name.
        }
    }

    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        // Clearing the status first keeps an earlier success message from standing beside a new
        // error.
        StatusMessage = null;
        try
        {
            await RunBusyAsync(action, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A navigation happened; nothing to report.
        }
        catch
        {
            // RunBusyAsync has already surfaced it on the view.
        }
    }

    /// <summary>
    /// Keeps HasCape in step with the preview it is computed from.
    /// </summary>
    partial void OnCapePreviewChanged(Bitmap? value) => OnPropertyChanged(nameof(HasCape));

    /// <summary>
    /// A catalog error hides the empty hint, and clearing it may show the hint again.
    /// </summary>
    partial void OnCatalogErrorMessageChanged(string? value) => OnPropertyChanged(nameof(ShowSkinsEmpty));
}
