using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Controls.Images;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Controls.Images;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Mods;

/// <summary>
/// Карточка мода, аддона, шейдера, ресурспака или карты каталога.
/// </summary>
public partial class ModCardViewModel : ViewModelBase, IDisposable
{
    private bool _disposed;

    private Func<CancellationToken, Task>? _actionHandler;

    private Func<CancellationToken, Task>? _retryHandler;

    private Func<CancellationToken, Task>? _openDetails;

    /// <summary>
    /// Создаёт карточку с управляемым жизненным циклом иконки.
    /// </summary>
    public ModCardViewModel(IImageLoaderService? imageLoader)
    {
        // The public constructor requires a loader even though the parameter is nullable. A card
        // without one comes only from the protected constructor.
        ArgumentNullException.ThrowIfNull(imageLoader);

        IconImage = new FtImageSourceViewModel(imageLoader);
        // ShowContent depends on the icon state, so icon changes are forwarded; Dispose removes
        // this handler.
        IconImage.PropertyChanged += OnIconImagePropertyChanged;
    }

    /// <summary>
    /// Создаёт пустую карточку для дизайнера и тестов.
    /// </summary>
    protected ModCardViewModel()
    {
        IconImage = new FtImageSourceViewModel(null);
        IconImage.PropertyChanged += OnIconImagePropertyChanged;
    }

    /// <summary>
    /// Иконка проекта. Используйте <see cref="LoadIconAsync"/>, чтобы загрузить изображение.
    /// </summary>
    public FtImageSourceViewModel IconImage { get; }

    /// <summary>
    /// Состояние загрузки карточки.
    /// </summary>
    [ObservableProperty]
    public partial ModCardState State { get; private set; } = ModCardState.Unknown;

    /// <summary>
    /// Название проекта.
    /// </summary>
    [ObservableProperty]
    public partial string Name { get; protected set; } = string.Empty;

    /// <summary>
    /// Строка версии. Заполняется только в состоянии <see cref="ModCardState.Ready"/>.
    /// </summary>
    [ObservableProperty]
    public partial string LoaderAndVersion { get; protected set; } = string.Empty;

    /// <summary>
    /// Краткое описание проекта.
    /// </summary>
    [ObservableProperty]
    public partial string Description { get; protected set; } = string.Empty;

    /// <summary>
    /// Количество загрузок в виде готового текста для отображения.
    /// </summary>
    [ObservableProperty]
    public partial string DownloadCount { get; protected set; } = string.Empty;

    /// <summary>
    /// Рейтинг в виде готового текста для отображения.
    /// </summary>
    [ObservableProperty]
    public partial string Rating { get; protected set; } = string.Empty;

    /// <summary>
    /// Текст основной кнопки карточки.
    /// </summary>
    [ObservableProperty]
    public partial string ActionText { get; protected set; } = global::SyneNix.Core.Localization.Loc.T("Установить");

    /// <summary>
    /// Ошибка загрузки самой карточки.
    /// </summary>
    [ObservableProperty]
    public partial string CardErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Ошибка последнего действия, например установки без сети.
    /// </summary>
    [ObservableProperty]
    public partial string ActionErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Выполняется ли сейчас действие карточки.
    /// </summary>
    [ObservableProperty]
    public partial bool IsActionRunning { get; private set; }

    /// <summary>
    /// Карточка загружается.
    /// </summary>
    public bool IsLoading => State == ModCardState.Loading;

    /// <summary>
    /// Данные проекта готовы.
    /// </summary>
    public bool HasData => State == ModCardState.Ready;

    /// <summary>
    /// Иконка полностью готова, и можно показать текст без промежуточных рамок.
    /// </summary>
    public bool ShowContent => HasData && IconImage.State != FtImageState.Loading;

    /// <summary>
    /// Карточка ещё не готова к показу данных.
    /// </summary>
    public bool ShowSkeleton => !ShowContent;

    /// <summary>
    /// Загрузка данных проекта завершилась ошибкой.
    /// </summary>
    public bool IsFailed => State == ModCardState.Failed;

    /// <summary>
    /// Строка версии содержит текст.
    /// </summary>
    public bool HasLoaderAndVersion => HasData && !string.IsNullOrWhiteSpace(LoaderAndVersion);

    /// <summary>
    /// Рейтинг содержит текст.
    /// </summary>
    public bool HasRating => HasData && !string.IsNullOrWhiteSpace(Rating);

    /// <summary>
    /// Есть сообщение об ошибке действия.
    /// </summary>
    public bool HasActionError => !string.IsNullOrWhiteSpace(ActionErrorMessage);

    /// <summary>
    /// Текст кнопки с учётом выполняющегося действия.
    /// </summary>
    public string EffectiveActionText => IsActionRunning ? global::SyneNix.Core.Localization.Loc.T("Подождите…") : ActionText;

    /// <summary>
    /// Действие можно запустить сейчас.
    /// </summary>
    public bool CanRunAction => !_disposed && HasData && !IsActionRunning && _actionHandler is not null;

    /// <summary>
    /// Повторную попытку нужно показать и обработчик задан.
    /// </summary>
    public bool CanRetry => !_disposed && IsFailed && _retryHandler is not null;

    /// <summary>
    /// Переводит карточку в состояние неизвестного проекта.
    /// </summary>
    public void SetUnknown()
    {
        // After Dispose, every state method throws ObjectDisposedException.
        ThrowIfDisposed();

        ClearText();
        IconImage.Clear();
        CardErrorMessage = string.Empty;
        ActionErrorMessage = string.Empty;
        // State is set last, so the notifications raised from OnStateChanged already see the new
        // text and messages.
        State = ModCardState.Unknown;
    }

    /// <summary>
    /// Переводит карточку в состояние загрузки.
    /// </summary>
    public void BeginLoading()
    {
        ThrowIfDisposed();

        ClearText();
        // The icon is put into loading too, so ShowContent stays false until both data and icon
        // are ready.
        IconImage.SetLoading();
        CardErrorMessage = string.Empty;
        ActionErrorMessage = string.Empty;
        State = ModCardState.Loading;
    }

    /// <summary>
    /// Передаёт в карточку небольшую готовую ведомость из табличного списка.
    /// </summary>
    public void SetData(
        string name,
        string loaderAndVersion,
        string description,
        string downloadCount,
        string rating,
        string actionText = "Установить")
    {
        ThrowIfDisposed();
        // Only the name is required; other null values become empty text.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name.Trim();
        LoaderAndVersion = loaderAndVersion?.Trim() ?? string.Empty;
        Description = description?.Trim() ?? string.Empty;
        DownloadCount = downloadCount?.Trim() ?? string.Empty;
        Rating = rating?.Trim() ?? string.Empty;
        // The action text goes through Loc.T, so callers pass the untranslated source text. Blank
        // text falls back to the default.
        ActionText = string.IsNullOrWhiteSpace(actionText) ? global::SyneNix.Core.Localization.Loc.T("Установить") : global::SyneNix.Core.Localization.Loc.T(actionText.Trim());
        CardErrorMessage = string.Empty;
        ActionErrorMessage = string.Empty;
        State = ModCardState.Ready;
    }

    /// <summary>
    /// Сообщает о неполучении данных без вызова какого-либо API.
    /// </summary>
    public void SetFailure(string userMessage = "Не удалось получить информацию об этом проекте.")
    {
        ThrowIfDisposed();

        CardErrorMessage = string.IsNullOrWhiteSpace(userMessage)
            ? global::SyneNix.Core.Localization.Loc.T("Не удалось получить информацию об этом проекте.")
            : global::SyneNix.Core.Localization.Loc.T(userMessage.Trim());

        // Text and icon from an earlier Ready state are left in place; only HasData switches off
        // with the state.
        ActionErrorMessage = string.Empty;
        State = ModCardState.Failed;
    }

    /// <summary>
    /// Истина, пока задан обработчик подробностей проекта.
    /// </summary>
    public bool CanOpenDetails => _openDetails is not null;

    /// <summary>
    /// Подключает панель подробностей; по умолчанию карточка не имеет перехода.
    /// </summary>
    public void ConfigureDetails(Func<CancellationToken, Task>? open)
    {
        // This may be called at any time to change or remove the handler, and the command's
        // availability is refreshed right away.
        _openDetails = open;
        OnPropertyChanged(nameof(CanOpenDetails));
        OpenDetailsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenDetails))]
    private Task OpenDetailsAsync(CancellationToken cancellationToken)
        => _openDetails?.Invoke(cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// Подключает действия карточки; без установки они остаются недоступными.
    /// </summary>
    public void SetActions(
        Func<CancellationToken, Task>? actionHandler,
        Func<CancellationToken, Task>? retryHandler = null)
    {
        ThrowIfDisposed();

        _actionHandler = actionHandler;
        _retryHandler = retryHandler;

        // CanRunAction and CanRetry depend on the handlers, so both commands are re-evaluated.
        InstallCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRunAction));
        OnPropertyChanged(nameof(CanRetry));
    }

    /// <summary>
    /// Загружает иконку в предварительно уменьшенном виде.
    /// </summary>
    public Task LoadIconAsync(
        Uri uri,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(uri);

        // The icon is decoded at 128 px wide and cached both in memory and on disk.
        return IconImage.LoadAsync(
            uri,
            decodePixelWidth: 128,
            cachePolicy: ImageCachePolicy.MemoryAndDisk,
            cancellationToken: cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanRunAction))]
    private async Task InstallAsync(CancellationToken cancellationToken)
    {
        // CanExecute may lag, so a missing handler is checked again here.
        if (_actionHandler is null)
            return;

        IsActionRunning = true;
        ActionErrorMessage = string.Empty;

        try
        {
            // This resumes on the captured context, so the state changes after it run there as
            // well.
            await _actionHandler(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            // Cancellation through this token ends quietly. Any other failure, including a
            // cancellation from another token, becomes this generic message and is not rethrown.
            ActionErrorMessage = global::SyneNix.Core.Localization.Loc.T("Действие не завершилось. Проверьте интернет и попробуйте снова.");
        }
        finally
        {
            IsActionRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync(CancellationToken cancellationToken)
    {
        if (_retryHandler is null)
            return;

        // BeginLoading clears the earlier data first. If the handler completes without setting
        // data or a failure itself, the card stays in Loading.
        BeginLoading();

        try
        {
            await _retryHandler(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled retry is shown as a failure with its own message, so Retry becomes
            // available again.
            SetFailure(global::SyneNix.Core.Localization.Loc.T("Загрузка была отменена."));
        }
        catch
        {
            SetFailure();
        }
    }

    /// <summary>
    /// Очищает обработчики, вложенное изображение и подписки.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;

        _disposed = true;
        _actionHandler = null;
        _retryHandler = null;
        // The handler is removed before the image is disposed, so the image's final state changes
        // no longer reach this card.
        IconImage.PropertyChanged -= OnIconImagePropertyChanged;
        IconImage.Dispose();

        GC.SuppressFinalize(this);
    }

    private void ClearText()
    {
        Name = string.Empty;
        LoaderAndVersion = string.Empty;
        Description = string.Empty;
        DownloadCount = string.Empty;
        Rating = string.Empty;
    }

    private void OnIconImagePropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Only the icon State affects ShowContent and ShowSkeleton.
        if (eventArgs.PropertyName != nameof(FtImageSourceViewModel.State))
            return;

        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(ShowSkeleton));
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Every property derived from State is raised here, and both commands re-check CanExecute.
    /// </summary>
    partial void OnStateChanged(ModCardState value)
    {
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(HasLoaderAndVersion));
        OnPropertyChanged(nameof(HasRating));
        OnPropertyChanged(nameof(CanRunAction));
        OnPropertyChanged(nameof(CanRetry));
        InstallCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
    }

    partial void OnLoaderAndVersionChanged(string value)
        => OnPropertyChanged(nameof(HasLoaderAndVersion));

    partial void OnRatingChanged(string value)
        => OnPropertyChanged(nameof(HasRating));

    partial void OnActionTextChanged(string value)
        => OnPropertyChanged(nameof(EffectiveActionText));

    partial void OnActionErrorMessageChanged(string value)
        => OnPropertyChanged(nameof(HasActionError));

    /// <summary>
    /// The running flag gates CanRunAction, so the install command is re-checked; retry does not
    /// depend on it.
    /// </summary>
    partial void OnIsActionRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(EffectiveActionText));
        OnPropertyChanged(nameof(CanRunAction));
        InstallCommand.NotifyCanExecuteChanged();
    }
}
