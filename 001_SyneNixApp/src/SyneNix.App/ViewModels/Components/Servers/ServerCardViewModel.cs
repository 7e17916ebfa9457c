/*
 * Holds the display state of one server card as it moves between Unknown, Loading, Ready, Offline
 * and Failed. Callers change it through SetUnknown, BeginLoading, SetServerData and SetFailure.
 * They supply behaviour as async callbacks through SetActions, ConfigureFavorite and
 * ConfigureDetails. The view-facing flags and texts are computed from State and the text fields,
 * and the ObservableProperty attributes raise change notifications for everything that depends on
 * them. The connect and retry commands wrap the callbacks and turn their exceptions into messages
 * on the card. After Dispose, the lifecycle setters, SetActions and LoadBannerAsync throw
 * ObjectDisposedException.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Controls.Images;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.Core.Localization;
using SyneNix.Platform.Process;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

/// <summary>
/// Карточка сервера с жизненным циклом skeleton/loading/ready/failed/offline.
/// Остальная система должна загружать данные в фоне и только затем вызывать SetServerData.
/// </summary>
public partial class ServerCardViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Set by SetActions and cleared by Dispose; while either handler is null, CanConnect or
    /// CanRetry stays false.
    /// </summary>
    private Func<CancellationToken, Task>? _connectHandler;
    private Func<CancellationToken, Task>? _retryHandler;
    /// <summary>
    /// Set only by ConfigureDetails; a null value disables OpenDetailsCommand.
    /// </summary>
    private Func<CancellationToken, Task>? _openDetails;
    /// <summary>
    /// Once true, CanConnect and CanRetry report false and ThrowIfDisposed throws.
    /// </summary>
    private bool _disposed;

    public ServerCardViewModel(IImageLoaderService imageLoader)
    {
        ArgumentNullException.ThrowIfNull(imageLoader);
        BannerImage = new FtImageSourceViewModel(imageLoader);
    }

    /// <summary>
    /// Builds the banner with a null image loader; only derived types can call it.
    /// </summary>
    protected ServerCardViewModel()
    {
        BannerImage = new FtImageSourceViewModel(null);
    }

    public FtImageSourceViewModel BannerImage { get; }

    /// <summary>
    /// The private setter means State changes only through the lifecycle methods. The attribute
    /// list makes bindings re-read every derived flag and text, and makes the connect and retry
    /// commands re-check CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowContent))]
    [NotifyPropertyChangedFor(nameof(ShowSkeleton))]
    [NotifyPropertyChangedFor(nameof(ShowError))]
    [NotifyPropertyChangedFor(nameof(IsUnknown))]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    [NotifyPropertyChangedFor(nameof(HasData))]
    [NotifyPropertyChangedFor(nameof(IsOnline))]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(HasPing))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ConnectButtonText))]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    public partial ServerCardState State { get; private set; }

    /// <summary>
    /// Initial and FallbackBrush are both computed from Name, so they are notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    [NotifyPropertyChangedFor(nameof(FallbackBrush))]
    public partial string Name { get; protected set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string CountPlayers { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string Description { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string MetaText { get; protected set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPing))]
    public partial string PingText { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string CardErrorMessage { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnectionError))]
    [NotifyPropertyChangedFor(nameof(HasNoConnectionError))]
    public partial string ConnectionErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Stays true for the whole connect handler run, which keeps CanConnect false so a second click
    /// cannot start a parallel attempt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectButtonText))]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    public partial bool IsConnecting { get; private set; }

    [ObservableProperty]
    public partial string ConnectProgressText { get; private set; } = string.Empty;

    /// <summary>
    /// Filled from ServerConnectFailedException. When non-empty, the button switches to the
    /// recovery wording and OpenRecoveryFolder has a target.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecoveryFolder))]
    [NotifyPropertyChangedFor(nameof(ConnectButtonText))]
    public partial string? RecoveryFolder { get; private set; }

    [RelayCommand]
    private void OpenRecoveryFolder()
    {
        // The directory is checked at click time; if it no longer exists, nothing happens.
        if (RecoveryFolder is { } folder && Directory.Exists(folder))
            DefaultProcessHelper.OpenFolder(folder);
    }

    /// <summary>Текст шага во время превращения кнопки в прогресс-полоску.</summary>
    public void ReportConnectProgress(string message)
    {
        // A null or whitespace message ends up empty, which makes ConnectButtonText fall back to
        // the generic connecting text.
        ConnectProgressText = message?.Trim() ?? string.Empty;
        OnPropertyChanged(nameof(ConnectButtonText));
    }

    [ObservableProperty]
    public partial string RequiredContentText { get; protected set; } = string.Empty;

    /// <summary>
    /// Offline still shows content, because SetServerData fills the text fields for offline servers
    /// too.
    /// </summary>
    public bool ShowContent => State is ServerCardState.Ready or ServerCardState.Offline;

    public bool ShowSkeleton => State is ServerCardState.Unknown or ServerCardState.Loading;

    public bool ShowError => State == ServerCardState.Failed;

    public bool IsUnknown => State == ServerCardState.Unknown;

    public bool IsLoading => State == ServerCardState.Loading;

    public bool HasData => ShowContent;

    public bool IsOnline => State == ServerCardState.Ready;

    public bool IsOffline => State == ServerCardState.Offline;

    public bool IsFailed => ShowError;

    /// <summary>
    /// SetServerData sets PingText to "—" when no ping is known, which is non-blank, so a Ready
    /// card always reports HasPing after SetServerData.
    /// </summary>
    public bool HasPing => IsOnline && !string.IsNullOrWhiteSpace(PingText);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FavoriteText))]
    [NotifyPropertyChangedFor(nameof(FavoriteGlyph))]
    public partial bool IsFavorite { get; private set; }

    /// <summary>
    /// Receives the card itself. ToggleFavoriteAsync never changes IsFavorite; it changes only
    /// through ConfigureFavorite or SetFavorite.
    /// </summary>
    private Func<ServerCardViewModel, CancellationToken, Task>? _toggleFavorite;

    public bool CanToggleFavorite => _toggleFavorite is not null;

    /// <summary>
    /// Has no CanExecute, so the command stays enabled; with no callback it returns a completed
    /// task.
    /// </summary>
    [RelayCommand]
    private Task ToggleFavoriteAsync(CancellationToken cancellationToken) =>
        _toggleFavorite?.Invoke(this, cancellationToken) ?? Task.CompletedTask;

    public string FavoriteText => IsFavorite ? Loc.T("★ В избранном") : Loc.T("☆ В избранное");

    public string FavoriteGlyph => IsFavorite ? "★" : "☆";

    /// <summary>Первая буква названия — для плашки вместо загрузки мира.</summary>
    public string Initial =>
        string.IsNullOrEmpty(Name) ? "?" : Name[..1].ToUpperInvariant();

    /// <summary>Стабильный цвет по хешу названия — одному серверу всегда тот же, соседнему другой.</summary>
    public IBrush FallbackBrush
    {
        get
        {
            // Uses a multiply-by-31 hash instead of string.GetHashCode, which .NET randomizes per
            // process, so the colour stays the same across runs. For "Ab": 65, then 65*31+98 =
            // 2113.
            var hash = 0;
            foreach (var c in Name)
                unchecked { hash = hash * 31 + c; }
            // Masking with int.MaxValue clears the sign bit, so a hash that overflowed to a
            // negative value still gives a non-negative index. With 8 palettes, 2113 % 8 = 1.
            return BuildIconViewModel.TileBrush(
                (hash & int.MaxValue) % BuildIconViewModel.Palettes.Count);
        }
    }

    /// <summary>Подключает избранное.</summary>
    public void ConfigureFavorite(bool isFavorite, Func<ServerCardViewModel, CancellationToken, Task> toggle)
    {
        IsFavorite = isFavorite;
        _toggleFavorite = toggle;
        // CanToggleFavorite reads a plain field that has no generated notification, so it is
        // raised by hand.
        OnPropertyChanged(nameof(CanToggleFavorite));
    }

    public void SetFavorite(bool value)
    {
        IsFavorite = value;
    }

    public bool CanOpenDetails => _openDetails is not null;

    public void ConfigureDetails(Func<CancellationToken, Task> open)
    {
        _openDetails = open;
        OnPropertyChanged(nameof(CanOpenDetails));
        // The command's CanExecute reads _openDetails, so it must be re-queried after the field
        // changes.
        OpenDetailsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenDetails))]
    private Task OpenDetailsAsync(CancellationToken cancellationToken) =>
        _openDetails?.Invoke(cancellationToken) ?? Task.CompletedTask;

    public bool HasConnectionError => !string.IsNullOrWhiteSpace(ConnectionErrorMessage);

    public bool HasNoConnectionError => !HasConnectionError;

    public string StatusText =>
        State switch
        {
            ServerCardState.Unknown => Loc.T("Получаем данные…"),
            ServerCardState.Loading => Loc.T("Загружаем сервер…"),
            ServerCardState.Ready => CountPlayers,
            ServerCardState.Offline => Loc.T("Сейчас офлайн"),
            ServerCardState.Failed => Loc.T("Данные недоступны"),
            _ => string.Empty,
        };

    /// <summary>
    /// Offline text has priority, then progress while connecting (custom step text or the default),
    /// then the recovery or plain connect wording.
    /// </summary>
    public string ConnectButtonText => State == ServerCardState.Offline
        ? Loc.T("Сервер офлайн")
        : IsConnecting
            ? (string.IsNullOrWhiteSpace(ConnectProgressText) ? Loc.T("Подключаем…") : ConnectProgressText)
            : (HasRecoveryFolder ? Loc.T("Восстановить и подключиться") : Loc.T("Подключиться"));

    public bool HasRecoveryFolder => !string.IsNullOrEmpty(RecoveryFolder);

    public bool CanConnect => !_disposed && State == ServerCardState.Ready && !IsConnecting && _connectHandler is not null;

    public bool CanRetry => !_disposed && State == ServerCardState.Failed && _retryHandler is not null;

    /// <summary>
    /// Resets to the skeleton state and clears the banner completely, unlike BeginLoading.
    /// </summary>
    public void SetUnknown()
    {
        ThrowIfDisposed();
        ClearText();
        CardErrorMessage = string.Empty;
        ConnectionErrorMessage = string.Empty;
        BannerImage.Clear();
        State = ServerCardState.Unknown;
    }

    /// <summary>
    /// Passing keepKnownImage as true leaves the current banner untouched, so an image that is
    /// already loaded stays visible during a reload.
    /// </summary>
    public void BeginLoading(bool keepKnownImage = false)
    {
        ThrowIfDisposed();
        ClearText();
        CardErrorMessage = string.Empty;
        ConnectionErrorMessage = string.Empty;
        if (!keepKnownImage)
            BannerImage.SetLoading();
        State = ServerCardState.Loading;
    }

    public void SetServerData(
        string name,
        string description,
        string metaText,
        int onlinePlayers,
        int maxPlayers,
        int? pingMilliseconds,
        bool isOnline)
    {
        ThrowIfDisposed();
        // Every argument is checked before any field is assigned, so a rejected call leaves the
        // card as it was.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (onlinePlayers < 0)
            throw new ArgumentOutOfRangeException(nameof(onlinePlayers));
        if (maxPlayers < 0)
            throw new ArgumentOutOfRangeException(nameof(maxPlayers));
        if (pingMilliseconds is < 0)
            throw new ArgumentOutOfRangeException(nameof(pingMilliseconds));

        Name = name.Trim();
        Description = description?.Trim() ?? string.Empty;
        MetaText = metaText?.Trim() ?? string.Empty;
        // A maxPlayers of 0 selects the format without a cap: 5 and 20 give the "{0}/{1}" form,
        // while 5 and 0 give only the count.
        CountPlayers = maxPlayers > 0
            ? Loc.F("{0}/{1} игроков", onlinePlayers, maxPlayers)
            : Loc.F("{0} игроков", onlinePlayers);
        PingText = pingMilliseconds is null ? "—" : Loc.F("{0} мс", pingMilliseconds);
        CardErrorMessage = string.Empty;
        ConnectionErrorMessage = string.Empty;
        // State is assigned last, so the notifications it raises read the new texts.
        State = isOnline ? ServerCardState.Ready : ServerCardState.Offline;
    }

    public void SetFailure(string userMessage = "Не удалось получить информацию об этом сервере.")
    {
        ThrowIfDisposed();
        // Both the default and a custom message go through Loc.T; the custom message is trimmed
        // first. The text fields are not cleared here.
        CardErrorMessage = string.IsNullOrWhiteSpace(userMessage)
            ? Loc.T("Не удалось получить информацию об этом сервере.")
            : Loc.T(userMessage.Trim());
        ConnectionErrorMessage = string.Empty;
        State = ServerCardState.Failed;
    }

    /// <summary>
    /// Replaces both handlers. Omitting retryHandler sets it to null and disables Retry. The
    /// commands and flags read these fields, so they are refreshed by hand.
    /// </summary>
    public void SetActions(
        Func<CancellationToken, Task> connectHandler,
        Func<CancellationToken, Task>? retryHandler = null)
    {
        ThrowIfDisposed();
        _connectHandler = connectHandler;
        _retryHandler = retryHandler;
        ConnectCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanRetry));
    }

    public Task LoadBannerAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(uri);
        // The image is decoded to a width of 720 pixels and cached in memory and on disk.
        return BannerImage.LoadAsync(
            uri,
            decodePixelWidth: 720,
            cachePolicy: ImageCachePolicy.MemoryAndDisk,
            cancellationToken: cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        if (_connectHandler is null)
            return;

        // Each attempt clears the previous error and recovery folder before the handler runs.
        IsConnecting = true;
        ConnectProgressText = string.Empty;
        ConnectionErrorMessage = string.Empty;
        RecoveryFolder = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property updates in the
            // catch and finally blocks run there.
            await _connectHandler(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ServerConnectFailedException error)
        {
            // The exception message is shown as is, and its recovery folder is kept for the
            // recovery button.
            ConnectionErrorMessage = error.Message;
            RecoveryFolder = error.RecoveryFolder;
        }
        catch
        {
            // This covers every other exception, including an OperationCanceledException whose
            // token is not this command's.
            ConnectionErrorMessage = Loc.T("Подключиться не получилось. Сервер мог стать недоступен — попробуйте ещё раз.");
        }
        finally
        {
            // Always runs, so the connect button is enabled again whether the handler succeeds,
            // fails or is cancelled.
            IsConnecting = false;
            ConnectProgressText = string.Empty;
            OnPropertyChanged(nameof(ConnectButtonText));
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync(CancellationToken cancellationToken)
    {
        if (_retryHandler is null)
            return;

        // Moving to Loading makes CanRetry false while the handler runs. If the handler completes
        // without setting a new state, the card stays in Loading.
        BeginLoading();
        try
        {
            await _retryHandler(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested through this command's token becomes a Failed card with a
            // cancellation message; any other exception uses SetFailure's default message.
            SetFailure(Loc.T("Загрузка была отменена."));
        }
        catch
        {
            SetFailure();
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so the banner is disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _connectHandler = null;
        _retryHandler = null;
        BannerImage.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Error messages and the banner are left as they are; each caller resets those separately.
    /// </summary>
    private void ClearText()
    {
        Name = string.Empty;
        CountPlayers = string.Empty;
        Description = string.Empty;
        MetaText = string.Empty;
        PingText = string.Empty;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
