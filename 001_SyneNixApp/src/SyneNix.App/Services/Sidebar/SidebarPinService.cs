using System.Text.Json;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.App.Services.Sidebar;

/// <summary>
/// Закрепы левого меню: сборки, серверы, моды и разделы настроек, которые пользователь вынес в
/// секцию «Закреплено». Порядок задаёт пользователь, список ограничен <see cref="MaxPins"/>
/// пунктами и хранится в <c>sidebar-pins.json</c> под корнем данных лаунчера; без
/// <see cref="AppPaths"/> (дизайнер) закрепы живут только в памяти.
/// </summary>
public sealed class SidebarPinService
{
    private const int MaxPins = 12;
    private const int MaxTitleLength = 100;
    private const string FileName = "sidebar-pins.json";
    private const string SettingsRoute = "settings";

    private readonly string? _file;
    private readonly ISidebarNavigationService? _navigation;
    private readonly Lock _lock = new();
    private readonly List<SidebarPin> _pins = [];
    private readonly Dictionary<SidebarPinKind, Func<SidebarPin, CancellationToken, Task<bool>>> _openers = [];
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private IReadOnlyList<SidebarPin> _snapshot = [];
    private Task? _load;
    private int _loadAnnounced;

    /// <summary>Создаёт сервис закрепов.</summary>
    /// <param name="paths">Корень данных лаунчера; <see langword="null"/> — закрепы только в памяти.</param>
    /// <param name="navigation">Навигация левого меню: открывает разделы настроек, для которых
    /// не зарегистрирован свой открыватель.</param>
    public SidebarPinService(AppPaths? paths, ISidebarNavigationService? navigation)
    {
        _file = paths is null ? null : Path.Combine(paths.Root, FileName);
        _navigation = navigation;
    }

    /// <summary>Набор или порядок закрепов изменился. Поднимается в потоке вызвавшего изменение.</summary>
    public event EventHandler? Changed;

    /// <summary>Закрепы в пользовательском порядке (снимок).</summary>
    public IReadOnlyList<SidebarPin> Pins
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _snapshot;
        }
    }

    /// <summary>Читает сохранённые закрепы. Повторный вызов файл не перечитывает.</summary>
    public async Task LoadAsync()
    {
        await EnsureLoadedAsync();
        if (Interlocked.Exchange(ref _loadAnnounced, 1) == 0 && Pins.Count > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Закреплён ли объект.</summary>
    public bool IsPinned(SidebarPinKind kind, string id)
    {
        using var _ = _lock.EnterScope();
        return IndexOf(kind, id) >= 0;
    }

    /// <summary>Закрепляет объект в конце списка; уже закреплённому обновляет подпись.
    /// При полном списке (<see cref="MaxPins"/>) новый закреп не добавляется.</summary>
    public Task PinAsync(SidebarPinKind kind, string id, string title)
        => ChangeAsync(() => Pin(kind, id, title), CancellationToken.None);

    /// <summary>Снимает закреп; незакреплённый объект не трогает.</summary>
    public Task UnpinAsync(SidebarPinKind kind, string id)
        => ChangeAsync(() => Unpin(kind, id), CancellationToken.None);

    /// <summary>Закрепляет объект или снимает закреп, если он уже есть.</summary>
    public Task ToggleAsync(SidebarPinKind kind, string id, string title, CancellationToken cancellationToken = default)
        => ChangeAsync(() => IndexOf(kind, id) >= 0 ? Unpin(kind, id) : Pin(kind, id, title), cancellationToken);

    /// <summary>Сдвигает закреп на <paramref name="delta"/> позиций (минус — выше), не выходя за края списка.</summary>
    public Task MoveAsync(SidebarPinKind kind, string id, int delta)
        => ChangeAsync(() =>
        {
            var index = IndexOf(kind, id);
            if (index < 0)
            {
                return false;
            }

            var target = (int)Math.Clamp((long)index + delta, 0, _pins.Count - 1);
            if (target == index)
            {
                return false;
            }

            var pin = _pins[index];
            _pins.RemoveAt(index);
            _pins.Insert(target, pin);
            return true;
        }, CancellationToken.None);

    /// <summary>Меняет подпись закрепа (например, после переименования сборки); незакреплённый объект не трогает.</summary>
    public Task RenameAsync(SidebarPinKind kind, string id, string title, CancellationToken cancellationToken)
        => ChangeAsync(() =>
        {
            var index = IndexOf(kind, id);
            if (index < 0 || NormalizeTitle(title) is not { } normalized || _pins[index].Title == normalized)
            {
                return false;
            }

            _pins[index] = _pins[index] with { Title = normalized };
            return true;
        }, cancellationToken);

    /// <summary>Открывает объект закрепа открывателем его вида. Разделы настроек без своего открывателя
    /// ведут на страницу настроек. <see langword="false"/> — открыть не вышло (объекта больше нет,
    /// открывателя нет).</summary>
    public Task<bool> OpenAsync(SidebarPin pin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pin);

        Func<SidebarPin, CancellationToken, Task<bool>>? opener;
        using (_lock.EnterScope())
        {
            _openers.TryGetValue(pin.Kind, out opener);
        }

        if (opener is not null)
        {
            return opener(pin, cancellationToken);
        }

        if (pin.Kind == SidebarPinKind.SettingsSection && _navigation is not null)
        {
            return _navigation.NavigateAsync(SettingsRoute, cancellationToken);
        }

        return Task.FromResult(false);
    }

    /// <summary>Задаёт открыватель закрепов одного вида; повторная регистрация заменяет прежний.</summary>
    public void RegisterOpener(SidebarPinKind kind, Func<SidebarPin, CancellationToken, Task<bool>> opener)
    {
        ArgumentNullException.ThrowIfNull(opener);

        using var _ = _lock.EnterScope();
        _openers[kind] = opener;
    }

    private async Task ChangeAsync(Func<bool> change, CancellationToken cancellationToken)
    {
        // Изменение ждёт чтения файла, иначе первая запись затёрла бы сохранённые закрепы.
        // Продолжение остаётся в потоке вызывающего: подписчики Changed трогают свойства представлений.
        await EnsureLoadedAsync();
        cancellationToken.ThrowIfCancellationRequested();

        using (_lock.EnterScope())
        {
            if (!change())
            {
                return;
            }

            _snapshot = _pins.ToArray();
        }

        Changed?.Invoke(this, EventArgs.Empty);

        // Изменение уже сделано и объявлено, поэтому запись не отменяется.
        await SaveAsync();
    }

    private bool Pin(SidebarPinKind kind, string id, string title)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        var normalized = NormalizeTitle(title) ?? id;
        var index = IndexOf(kind, id);
        if (index >= 0)
        {
            if (_pins[index].Title == normalized)
            {
                return false;
            }

            _pins[index] = _pins[index] with { Title = normalized };
            return true;
        }

        if (_pins.Count >= MaxPins)
        {
            return false;
        }

        _pins.Add(new SidebarPin(kind, id, normalized));
        return true;
    }

    private bool Unpin(SidebarPinKind kind, string id)
    {
        var index = IndexOf(kind, id);
        if (index < 0)
        {
            return false;
        }

        _pins.RemoveAt(index);
        return true;
    }

    private int IndexOf(SidebarPinKind kind, string id)
        => _pins.FindIndex(pin => pin.Kind == kind && string.Equals(pin.TargetId, id, StringComparison.Ordinal));

    private static string? NormalizeTitle(string? title)
    {
        var trimmed = title?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        return trimmed.Length > MaxTitleLength ? trimmed[..MaxTitleLength].TrimEnd() + "…" : trimmed;
    }

    private Task EnsureLoadedAsync()
    {
        using var _ = _lock.EnterScope();
        return _load ??= _file is null ? Task.CompletedTask : Task.Run(() => ReadAsync(_file));
    }

    private async Task ReadAsync(string file)
    {
        PinsFile? stored;
        try
        {
            stored = await JsonFileStore.ReadAsync<PinsFile>(file, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Нечитаемый файл: начинаем с пустого списка, следующее изменение перезапишет файл.
            stored = null;
        }

        var pins = new List<SidebarPin>();
        foreach (var entry in stored?.Pins ?? [])
        {
            if (pins.Count >= MaxPins)
            {
                break;
            }

            if (entry is null
                || !Enum.TryParse(entry.Kind, ignoreCase: true, out SidebarPinKind kind)
                || !Enum.IsDefined(kind)
                || string.IsNullOrWhiteSpace(entry.TargetId)
                || pins.Exists(pin => pin.Kind == kind && pin.TargetId == entry.TargetId))
            {
                continue;
            }

            pins.Add(new SidebarPin(kind, entry.TargetId, NormalizeTitle(entry.Title) ?? entry.TargetId));
        }

        using var _ = _lock.EnterScope();
        _pins.Clear();
        _pins.AddRange(pins);
        _snapshot = _pins.ToArray();
    }

    private async Task SaveAsync()
    {
        if (_file is null)
        {
            return;
        }

        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Пишется состояние на момент записи: из нескольких подряд идущих сохранений последнее
            // всегда несёт свежий список.
            IReadOnlyList<SidebarPin> pins;
            using (_lock.EnterScope())
            {
                pins = _snapshot;
            }

            var content = new PinsFile(pins.Select(pin => (PinEntry?)new PinEntry(pin.Kind.ToString(), pin.TargetId, pin.Title)).ToList());
            await JsonFileStore.WriteAsync(_file, content).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Диск недоступен: закрепы остаются в памяти до следующего удачного сохранения.
        }
        finally
        {
            _saveGate.Release();
        }
    }

    internal sealed record PinsFile(List<PinEntry?>? Pins);

    internal sealed record PinEntry(string? Kind, string? TargetId, string? Title);
}
