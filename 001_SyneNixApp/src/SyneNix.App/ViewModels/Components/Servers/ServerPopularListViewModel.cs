/*
 * Drives a carousel of popular servers with selection, wrap-around navigation, timed auto-advance
 * and launch forwarding. Servers is the source of truth: its CollectionChanged handler wires each
 * new item's selection and launch callbacks, keeps a valid selection (the first item when the
 * current one is gone, none when empty), raises notifications for computed properties and
 * commands, and restarts the advance clock. Every selection goes through SelectServer and
 * SetSelectedServer, which set the per-item selected flags, SelectedServer and SelectedIndex
 * together. A DispatcherTimer ticking every 250 ms measures time since the cycle start, publishes
 * progress as a percentage and moves to the next server when the interval elapses. Selection,
 * launches, user interaction and pointer exit restart that cycle. When nothing is selected,
 * CurrentServer returns a placeholder element.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Images;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

public partial class ServerPopularListViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Tick period of the timer; it sets how often progress updates, not how often servers change.
    /// </summary>
    private static readonly TimeSpan ProgressUpdateInterval = TimeSpan.FromMilliseconds(250);
    private readonly IImageLoaderService? _imageLoader;
    private readonly ServerPopularElementViewModel _emptyServer;

    private DispatcherTimer? _autoAdvanceTimer;
    /// <summary>
    /// Start of the current auto-advance cycle; progress is measured from here.
    /// </summary>
    private DateTimeOffset _cycleStartedAt;
    /// <summary>
    /// Outer handler that receives launches from items and from LaunchSelectedCommand; null means
    /// launches only restart the cycle.
    /// </summary>
    private Func<ServerPopularElementViewModel, CancellationToken, Task>? _launchHandler;
    private bool _isAutoAdvanceStarted;
    private bool _isPointerOver;
    private bool _disposed;

    public ServerPopularListViewModel(IImageLoaderService? imageLoader = null)
    {
        _imageLoader = imageLoader;
        _emptyServer = new ServerPopularElementViewModel();
        _emptyServer.SetServerData(
            id: "empty",
            name: Loc.T("Серверы не найдены"),
            description: Loc.T("Список популярных серверов пока пуст."),
            version: string.Empty,
            loaderName: string.Empty,
            playersCount: string.Empty,
            ping: string.Empty,
            isOnline: false,
            launchButtonText: "Запуск");

        Servers.CollectionChanged += OnServersCollectionChanged;
    }

    public ObservableCollection<ServerPopularElementViewModel> Servers { get; } = new();

    [ObservableProperty]
    public partial ServerPopularElementViewModel? SelectedServer { get; private set; }

    [ObservableProperty]
    public partial int SelectedIndex { get; private set; } = -1;

    [ObservableProperty]
    public partial bool IsTransitionReversed { get; private set; }

    [ObservableProperty]
    public partial bool IsAutoAdvanceEnabled { get; protected set; } = true;

    [ObservableProperty]
    public partial TimeSpan AutoAdvanceInterval { get; private set; } = TimeSpan.FromSeconds(30);

    [ObservableProperty]
    public partial double AutoAdvanceProgress { get; private set; }

    /// <summary>
    /// Never null for bindings: falls back to the placeholder created in the constructor.
    /// </summary>
    public ServerPopularElementViewModel CurrentServer => SelectedServer ?? _emptyServer;

    public bool HasServers => Servers.Count > 0;

    public bool IsEmpty => !HasServers;

    public bool CanNavigate => Servers.Count > 1;

    public bool CanLaunchSelected => SelectedServer?.IsOnline == true;

    public ServerPopularElementViewModel AddServer(
        string id,
        string name,
        string description,
        string version,
        string loaderName,
        string playersCount,
        string ping,
        bool isOnline = true,
        bool isSelected = false,
        string launchButtonText = "Запуск")
    {
        // Add raises CollectionChanged, whose handler wires the item and, if nothing was selected,
        // selects the first item before the check below runs.
        ObjectDisposedException.ThrowIf(_disposed, this);

        var server = new ServerPopularElementViewModel(_imageLoader);
        server.SetServerData(
            id,
            name,
            description,
            version,
            loaderName,
            playersCount,
            ping,
            isOnline,
            launchButtonText);

        ConfigureServer(server);

        Servers.Add(server);

        // isSelected moves the selection to the new item and restarts the cycle.
        if (isSelected || SelectedServer is null)
            SelectServer(server, reverseTransition: false, resetAutoAdvance: true);

        return server;
    }

    public bool RemoveServer(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var server = Servers.FirstOrDefault(item =>
            string.Equals(item.Id, id, StringComparison.Ordinal));

        if (server is null)
            return false;

        // Index is read before Remove shifts the later items down.
        var removedIndex = Servers.IndexOf(server);
        // Raises CollectionChanged; if the removed item was selected, the handler selects the
        // first remaining item or clears the selection.
        Servers.Remove(server);
        server.Dispose();

        if (ReferenceEquals(server, SelectedServer))
        {
            if (Servers.Count == 0)
            {
                SetSelectedServer(null);
            }
            else
            {
                var nextIndex = Math.Min(removedIndex, Servers.Count - 1);
                SelectServer(Servers[nextIndex], reverseTransition: false, resetAutoAdvance: true);
            }
        }

        return true;
    }

    public void ClearServers()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Snapshot taken so items can still be disposed after Clear empties the collection.
        var servers = Servers.ToArray();
        // Clear raises a Reset event with no NewItems, so the handler clears the selection and
        // stops the timer.
        Servers.Clear();

        foreach (var server in servers)
            server.Dispose();

        SetSelectedServer(null);
    }

    public void SetLaunchHandler(Func<ServerPopularElementViewModel, CancellationToken, Task>? launchHandler)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        _launchHandler = launchHandler;

        // Items already call HandleServerLaunchAsync, which reads _launchHandler on each call;
        // re-registering keeps every item on that path.
        foreach (var server in Servers)
            server.SetLaunchHandler(HandleServerLaunchAsync);
    }

    public void StartAutoAdvance()
    {
        if (_disposed)
            return;

        // Sets the flag before the restart, because the restart stops the timer while this flag is
        // false.
        _isAutoAdvanceStarted = true;
        EnsureAutoAdvanceTimer();
        RestartAutoAdvanceClock();
    }

    /// <summary>
    /// Has no disposed guard; after Dispose the timer field is null, so only the progress is reset.
    /// </summary>
    public void StopAutoAdvance()
    {
        _isAutoAdvanceStarted = false;
        _autoAdvanceTimer?.Stop();
        AutoAdvanceProgress = 0;
    }

    public void SetPointerOver(bool isPointerOver)
    {
        if (_disposed)
            return;

        _isPointerOver = isPointerOver;

        if (isPointerOver)
        {
            _autoAdvanceTimer?.Stop();
            AutoAdvanceProgress = 0;
        }
        else
        {
            // Leaving starts a full new cycle rather than resuming the one interrupted by the
            // hover.
            RestartAutoAdvanceClock();
        }
    }

    public void NotifyUserInteraction()
    {
        if (_disposed)
            return;

        RestartAutoAdvanceClock();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void Previous()
    {
        SelectPreviousServer();
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void Next()
    {
        SelectNextServer();
    }

    [RelayCommand(CanExecute = nameof(CanLaunchSelected))]
    private Task LaunchSelectedAsync(CancellationToken cancellationToken)
    {
        return SelectedServer is null
            ? Task.CompletedTask
            : HandleServerLaunchAsync(SelectedServer, cancellationToken);
    }

    private void SelectPreviousServer()
    {
        if (!CanNavigate)
            return;

        var selectedIndex = GetSelectedIndex();
        // Wraps to the end, e.g. with 3 servers at index 0 the new index is 2; a missing selection
        // (-1) also wraps to the last.
        var newIndex = selectedIndex <= 0
            ? Servers.Count - 1
            : selectedIndex - 1;

        SelectServer(Servers[newIndex], reverseTransition: true, resetAutoAdvance: true);
    }

    private void SelectNextServer()
    {
        if (!CanNavigate)
            return;

        var selectedIndex = GetSelectedIndex();
        // Wraps to the start, e.g. with 3 servers at index 2 the new index is 0.
        var newIndex = selectedIndex >= Servers.Count - 1
            ? 0
            : selectedIndex + 1;

        SelectServer(Servers[newIndex], reverseTransition: false, resetAutoAdvance: true);
    }

    private Task HandleServerSelectionAsync(
        ServerPopularElementViewModel server,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var previousIndex = GetSelectedIndex();
        var requestedIndex = Servers.IndexOf(server);
        // Moving to an earlier item plays the transition backwards, e.g. from index 3 to 1; if
        // either index is -1 the transition runs forward.
        var reverseTransition = previousIndex >= 0 &&
                                requestedIndex >= 0 &&
                                requestedIndex < previousIndex;

        SelectServer(server, reverseTransition, resetAutoAdvance: true);
        return Task.CompletedTask;
    }

    private async Task HandleServerLaunchAsync(
        ServerPopularElementViewModel server,
        CancellationToken cancellationToken)
    {
        // Resets the cycle before awaiting the outer handler, so auto-advance waits a full
        // interval from the launch request.
        RestartAutoAdvanceClock();

        if (_launchHandler is null)
            return;

        await _launchHandler(server, cancellationToken);
    }

    private void SelectServer(
        ServerPopularElementViewModel server,
        bool reverseTransition,
        bool resetAutoAdvance)
    {
        ArgumentNullException.ThrowIfNull(server);

        // Only items in the collection can be selected; the message goes through Loc.T.
        if (!Servers.Contains(server))
            throw new InvalidOperationException(Loc.T("Нельзя выбрать сервер, отсутствующий в коллекции."));

        // Clears the flag on every other item, so at most one item reports itself as selected.
        foreach (var item in Servers)
            item.SetSelected(ReferenceEquals(item, server));

        // Set before SelectedServer changes, so observers reacting to the new selection already
        // see the direction.
        IsTransitionReversed = reverseTransition;

        SetSelectedServer(server);

        if (resetAutoAdvance)
            RestartAutoAdvanceClock();
    }

    /// <summary>
    /// CurrentServer and CanLaunchSelected are computed, so their notifications and the launch
    /// command state are raised here.
    /// </summary>
    private void SetSelectedServer(ServerPopularElementViewModel? server)
    {
        SelectedServer = server;
        SelectedIndex = server is null ? -1 : Servers.IndexOf(server);

        OnPropertyChanged(nameof(CurrentServer));
        OnPropertyChanged(nameof(CanLaunchSelected));
        LaunchSelectedCommand.NotifyCanExecuteChanged();
    }

    private int GetSelectedIndex()
    {
        if (SelectedServer is null)
            return -1;

        return Servers.IndexOf(SelectedServer);
    }

    private void ConfigureServer(ServerPopularElementViewModel server)
    {
        server.SetSelectionHandler(HandleServerSelectionAsync);
        server.SetLaunchHandler(HandleServerLaunchAsync);
    }

    private void EnsureAutoAdvanceTimer()
    {
        if (_autoAdvanceTimer is not null)
            return;

        _autoAdvanceTimer = new DispatcherTimer
        {
            Interval = ProgressUpdateInterval
        };

        _autoAdvanceTimer.Tick += OnAutoAdvanceTick;
    }

    private void RestartAutoAdvanceClock()
    {
        // Progress and start time are reset even when the timer stays stopped, so a later Start
        // begins from zero.
        AutoAdvanceProgress = 0;
        _cycleStartedAt = DateTimeOffset.UtcNow;

        // Stops on any of these: auto-advance not started, pointer over the list, disabled, fewer
        // than two servers, or an interval that is not positive.
        if (!_isAutoAdvanceStarted || _isPointerOver || !CanAutoAdvance())
        {
            _autoAdvanceTimer?.Stop();
            return;
        }

        EnsureAutoAdvanceTimer();
        _autoAdvanceTimer!.Start();
    }

    private bool CanAutoAdvance()
    {
        return IsAutoAdvanceEnabled &&
               CanNavigate &&
               AutoAdvanceInterval > TimeSpan.Zero;
    }

    private void OnAutoAdvanceTick(object? sender, EventArgs e)
    {
        if (!CanAutoAdvance() || _isPointerOver)
        {
            AutoAdvanceProgress = 0;
            _autoAdvanceTimer?.Stop();
            return;
        }

        // Progress uses wall-clock time since the cycle start, so late or skipped ticks do not
        // slow the cycle.
        var elapsed = DateTimeOffset.UtcNow - _cycleStartedAt;
        var intervalMilliseconds = AutoAdvanceInterval.TotalMilliseconds;
        var progress = intervalMilliseconds <= 0
            ? 0
            : elapsed.TotalMilliseconds / intervalMilliseconds * 100;

        // Example: a 30 s interval and 7.5 s elapsed gives 7500 / 30000 * 100 = 25; overshoot past
        // the interval is clamped to 100.
        AutoAdvanceProgress = Math.Clamp(progress, 0, 100);

        if (elapsed < AutoAdvanceInterval)
            return;

        // Selecting the next server restarts the clock through SelectServer, which starts the next
        // cycle.
        SelectNextServer();
    }

    private void OnServersCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            // Re-wires items even if AddServer already did, so items added straight to Servers
            // also get the callbacks.
            foreach (var item in e.NewItems.OfType<ServerPopularElementViewModel>())
                ConfigureServer(item);
        }

        if (Servers.Count == 0)
        {
            SetSelectedServer(null);
        }
        else if (SelectedServer is null || !Servers.Contains(SelectedServer))
        {
            SelectServer(Servers[0], reverseTransition: false, resetAutoAdvance: true);
        }

        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanNavigate));
        OnPropertyChanged(nameof(CanLaunchSelected));

        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        LaunchSelectedCommand.NotifyCanExecuteChanged();

        // Any change to the collection starts a new cycle and stops the timer when fewer than two
        // servers remain.
        RestartAutoAdvanceClock();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Unsubscribed first, so Clear below does not change the selection or restart the timer.
        Servers.CollectionChanged -= OnServersCollectionChanged;

        if (_autoAdvanceTimer is not null)
        {
            _autoAdvanceTimer.Stop();
            _autoAdvanceTimer.Tick -= OnAutoAdvanceTick;
            _autoAdvanceTimer = null;
        }

        // Items are disposed before Clear removes them, along with the placeholder, which is
        // outside the collection.
        foreach (var server in Servers)
            server.Dispose();

        Servers.Clear();
        _emptyServer.Dispose();
        _launchHandler = null;

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Enabling or disabling takes effect at once: a fresh cycle starts or the timer stops.
    /// </summary>
    partial void OnIsAutoAdvanceEnabledChanged(bool value)
    {
        RestartAutoAdvanceClock();
    }

    /// <summary>
    /// A new interval restarts the cycle from zero rather than rescaling the current progress.
    /// </summary>
    partial void OnAutoAdvanceIntervalChanged(TimeSpan value)
    {
        RestartAutoAdvanceClock();
    }
}
