using System.Collections.ObjectModel;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Core.Paging;
using SyneNix.App.ViewModels.Components.States;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Common;

/// <summary>
/// Вкладка каталога с постраничной загрузкой по курсору: первая страница, догрузка,
/// обновление, состояния загрузки, пустого списка и ошибки. Новая загрузка отменяет
/// предыдущую, результат отменённой загрузки отбрасывается.
/// </summary>
/// <typeparam name="T">Тип элемента списка.</typeparam>
public abstract partial class PagedTabViewModel<T> : ViewModelBase, IDisposable
    where T : class
{
    private readonly IPagedTabSource<T> _source;
    private readonly Func<T, string> _keySelector;
    private readonly int _pageSize;
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private CancellationTokenSource? _operation;
    private Task? _firstPageTask;
    private Task? _nextPageTask;
    private string? _nextCursor;
    private bool _disposed;

    /// <summary>
    /// Создаёт вкладку, которая берёт страницы из <paramref name="source" />.
    /// </summary>
    /// <param name="id">Постоянный идентификатор вкладки.</param>
    /// <param name="title">Заголовок вкладки.</param>
    /// <param name="source">Источник страниц.</param>
    /// <param name="keySelector">Ключ элемента: повторы ключа на следующих страницах не добавляются.</param>
    /// <param name="pageSize">Размер страницы.</param>
    protected PagedTabViewModel(
        string id,
        string title,
        IPagedTabSource<T> source,
        Func<T, string> keySelector,
        int pageSize)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keySelector);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        Id = id;
        Title = title;
        _source = source;
        _keySelector = keySelector;
        _pageSize = pageSize;
        Error.RetryCommand = RetryCommand;
    }

    public string Id { get; }

    public string Title { get; }

    /// <summary>Загруженные элементы всех страниц по порядку.</summary>
    public ObservableCollection<T> Items { get; } = [];

    public LoadingStateViewModel LoadingState { get; } = new();

    public EmptyStateViewModel EmptyState { get; } = new();

    /// <summary>Последняя ошибка загрузки; повтор перезагружает вкладку.</summary>
    public ErrorStateViewModel Error { get; } = new();

    /// <summary>Идёт загрузка первой страницы (первая загрузка или обновление).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CanLoadMore))]
    public partial bool IsLoading { get; private set; }

    /// <summary>Идёт догрузка следующей страницы.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLoadMore))]
    public partial bool IsLoadingMore { get; private set; }

    /// <summary>У источника есть следующая страница.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLoadMore))]
    public partial bool HasMore { get; private set; }

    /// <summary>Первая страница для текущих условий получена.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CanLoadMore))]
    public partial bool IsInitialized { get; private set; }

    /// <summary>
    /// Догрузка следующей страницы не удалась; уже загруженные элементы остаются на месте.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLoadMore))]
    public partial bool HasInlineError { get; private set; }

    /// <summary>Прокрутка списка вкладки; сбрасывается при перезагрузке.</summary>
    [ObservableProperty]
    public partial Vector ScrollOffset { get; set; }

    public bool HasItems => Items.Count > 0;

    /// <summary>Загрузка завершилась без ошибки, но элементов нет.</summary>
    public bool IsEmpty => IsInitialized && !IsLoading && !HasError && Items.Count == 0;

    /// <summary>Можно догрузить следующую страницу прямо сейчас.</summary>
    public bool CanLoadMore => IsInitialized && HasMore && !IsLoading && !IsLoadingMore && !HasInlineError;

    /// <summary>
    /// Загружает первую страницу, если она ещё не загружена; идущую загрузку не повторяет.
    /// </summary>
    public Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed || IsInitialized)
        {
            return Task.CompletedTask;
        }

        if (IsLoading && _firstPageTask is { IsCompleted: false } running)
        {
            return running;
        }

        return ReloadAsync(cancellationToken);
    }

    /// <summary>
    /// Загружает список заново с первой страницы; идущая загрузка отменяется.
    /// </summary>
    public Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        CancellationTokenSource operation = BeginOperation(cancellationToken);
        _nextPageTask = null;
        Task task = LoadFirstPageAsync(operation);
        _firstPageTask = task;
        return task;
    }

    /// <summary>
    /// Догружает следующую страницу по курсору. Во время загрузки первой страницы и при
    /// отсутствии следующей страницы ничего не делает; идущую догрузку не повторяет.
    /// </summary>
    [RelayCommand]
    public Task LoadNextPageAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed || IsLoading || !IsInitialized || _nextCursor is not { } cursor)
        {
            return Task.CompletedTask;
        }

        if (IsLoadingMore && _nextPageTask is { IsCompleted: false } running)
        {
            return running;
        }

        CancellationTokenSource operation = BeginOperation(cancellationToken);
        Task task = LoadNextPageCoreAsync(operation, cursor);
        _nextPageTask = task;
        return task;
    }

    /// <summary>
    /// Отменяет загрузку и возвращает вкладку в исходное состояние; следующая
    /// <see cref="EnsureLoadedAsync" /> загрузит её заново.
    /// </summary>
    public void Reset()
    {
        CancelOperation();
        ClearItems();
        ClearErrors();
        _nextCursor = null;
        HasMore = false;
        IsLoading = false;
        IsLoadingMore = false;
        IsInitialized = false;
        ScrollOffset = default;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!disposing)
        {
            return;
        }

        T[] items = [.. Items];
        Reset();
        DisposeItems(items);
        _firstPageTask = null;
        _nextPageTask = null;
    }

    /// <summary>Повтор после ошибки или из пустого состояния: перезагрузка вкладки.</summary>
    [RelayCommand]
    private Task RetryAsync(CancellationToken cancellationToken) => ReloadAsync(cancellationToken);

    /// <summary>
    /// Загружает недостающее: первую страницу, если её нет, иначе следующую
    /// (повтор неудавшейся догрузки).
    /// </summary>
    [RelayCommand]
    private Task LoadAsync(CancellationToken cancellationToken) =>
        IsInitialized ? LoadNextPageAsync(cancellationToken) : ReloadAsync(cancellationToken);

    private async Task LoadFirstPageAsync(CancellationTokenSource operation)
    {
        CancellationToken cancellationToken = operation.Token;
        ClearItems();
        ClearErrors();
        _nextCursor = null;
        HasMore = false;
        IsLoadingMore = false;
        IsInitialized = false;
        ScrollOffset = default;
        IsLoading = true;
        try
        {
            CursorPage<T> page = await _source.LoadPageAsync(null, _pageSize, cancellationToken);
            if (!IsCurrent(operation) || cancellationToken.IsCancellationRequested)
            {
                DisposeItems(page.Items);
                return;
            }

            AppendItems(page.Items);
            _nextCursor = page.NextCursor;
            HasMore = page.NextCursor is not null;
            IsInitialized = true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Загрузку заменила новая или отменил вызывающий — показывать нечего.
        }
        catch (Exception exception)
        {
            if (IsCurrent(operation))
            {
                Error.Title = Loc.T("Не удалось загрузить список");
                Error.Message = UserFacingError.Describe(exception);
                ErrorMessage = Error.Message;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
        finally
        {
            if (EndOperation(operation))
            {
                IsLoading = false;
                NotifyItemsChanged();
            }
        }
    }

    private async Task LoadNextPageCoreAsync(CancellationTokenSource operation, string cursor)
    {
        CancellationToken cancellationToken = operation.Token;
        HasInlineError = false;
        Error.Message = string.Empty;
        IsLoadingMore = true;
        try
        {
            CursorPage<T> page = await _source.LoadPageAsync(cursor, _pageSize, cancellationToken);
            if (!IsCurrent(operation) || cancellationToken.IsCancellationRequested)
            {
                DisposeItems(page.Items);
                return;
            }

            AppendItems(page.Items);
            _nextCursor = page.NextCursor;
            HasMore = page.NextCursor is not null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Догрузку заменила новая загрузка или отменил вызывающий; курсор остаётся прежним.
        }
        catch (Exception exception)
        {
            if (IsCurrent(operation))
            {
                Error.Title = Loc.T("Не удалось загрузить продолжение списка");
                Error.Message = UserFacingError.Describe(exception);
                HasInlineError = true;
            }
        }
        finally
        {
            if (EndOperation(operation))
            {
                IsLoadingMore = false;
            }
        }
    }

    private CancellationTokenSource BeginOperation(CancellationToken cancellationToken)
    {
        CancelOperation();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _operation = operation;
        return operation;
    }

    /// <summary>Отменяет текущую загрузку; её источник освобождает сама загрузка по завершении.</summary>
    private void CancelOperation()
    {
        CancellationTokenSource? operation = _operation;
        _operation = null;
        operation?.Cancel();
    }

    private bool IsCurrent(CancellationTokenSource operation) => ReferenceEquals(_operation, operation);

    /// <summary>Завершает загрузку; возвращает, была ли она текущей.</summary>
    private bool EndOperation(CancellationTokenSource operation)
    {
        bool current = IsCurrent(operation);
        if (current)
        {
            _operation = null;
        }

        operation.Dispose();
        return current;
    }

    private void AppendItems(IReadOnlyList<T> items)
    {
        foreach (T item in items)
        {
            if (_keys.Add(_keySelector(item)))
            {
                Items.Add(item);
            }
            else
            {
                (item as IDisposable)?.Dispose();
            }
        }

        NotifyItemsChanged();
    }

    /// <summary>
    /// Убирает элементы из списка, не освобождая их: карточку могла забрать страница деталей.
    /// </summary>
    private void ClearItems()
    {
        _keys.Clear();
        if (Items.Count == 0)
        {
            return;
        }

        Items.Clear();
        NotifyItemsChanged();
    }

    private static void DisposeItems(IReadOnlyList<T> items)
    {
        foreach (T item in items)
        {
            (item as IDisposable)?.Dispose();
        }
    }

    private void ClearErrors()
    {
        ErrorMessage = null;
        HasInlineError = false;
        Error.Message = string.Empty;
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void NotifyItemsChanged()
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(IsEmpty));
    }
}
