/*
 * Holds one server card's display data, its banner picture and its select and launch actions. The
 * owner fills the data in one SetServerData call, sets the two handlers and may then start the
 * banner load. Select and launch do no work of their own; they pass this item to the handlers.
 * LaunchCommand is enabled only while the item is not disposed, is online, shows no launch status
 * and has a launch handler. After Dispose the handlers are dropped, and SetServerData and
 * LoadBannerAsync throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Controls.Images;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

/// <summary>
/// Один сервер витрины популярных серверов: данные карточки, баннер,
/// выбор в списке и запуск через обработчики, которые ставит список.
/// </summary>
public partial class ServerPopularElementViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Invoked by SelectCommand with this item; while null, selecting does nothing.
    /// </summary>
    private Func<ServerPopularElementViewModel, CancellationToken, Task>? _selectionHandler;
    /// <summary>
    /// Part of CanLaunch, so while this is null LaunchCommand stays disabled.
    /// </summary>
    private Func<ServerPopularElementViewModel, CancellationToken, Task>? _launchHandler;
    /// <summary>
    /// Plain field, so it raises no change notice; SetServerData raises LaunchButtonText itself
    /// after storing it.
    /// </summary>
    private string _launchButtonText = string.Empty;
    /// <summary>
    /// Set once by Dispose and never reset; read by CanLaunch and by the throwing guards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Without a loader the banner never fetches anything, and its loads end in the empty
    /// placeholder state.
    /// </summary>
    public ServerPopularElementViewModel(IImageLoaderService? imageLoader = null)
    {
        BannerImage = new FtImageSourceViewModel(imageLoader);
    }

    public FtImageSourceViewModel BannerImage { get; }

    public string Id { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initials))]
    [NotifyPropertyChangedFor(nameof(PlaceholderBrush))]
    public partial string Name { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Version { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string LoaderName { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string PlayersCount { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string Ping { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(LaunchCommand))]
    public partial bool IsOnline { get; private set; }

    [ObservableProperty]
    public partial bool IsSelected { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LaunchButtonText))]
    [NotifyCanExecuteChangedFor(nameof(LaunchCommand))]
    public partial string? LaunchStatus { get; private set; }

    /// <summary>
    /// A status such as "Starting" replaces the normal text; null or blank shows the text given to
    /// SetServerData again.
    /// </summary>
    public string LaunchButtonText => string.IsNullOrWhiteSpace(LaunchStatus) ? _launchButtonText : LaunchStatus;

    public string StatusText => IsOnline ? PlayersCount : Loc.T("Не в сети");

    /// <summary>
    /// Only the first UTF-16 character is used: "alpha" gives "A", and an empty name gives "?".
    /// </summary>
    public string Initials => string.IsNullOrEmpty(Name) ? "?" : Name[..1].ToUpperInvariant();

    /// <summary>
    /// The mask clears the sign bit so the modulo is never negative: a hash of -7 masks to
    /// 2147483641 before the remainder is taken. The same Id gives the same tile within one
    /// process; an empty Id always gives tile 0.
    /// </summary>
    public IBrush PlaceholderBrush => BuildIconViewModel.TileBrush(
        (string.IsNullOrEmpty(Id) ? 0 : StringComparer.Ordinal.GetHashCode(Id) & int.MaxValue) % BuildIconViewModel.Palettes.Count);

    public void SetServerData(
        string id,
        string name,
        string description,
        string version,
        string loaderName,
        string playersCount,
        string ping,
        bool isOnline,
        string launchButtonText)
    {
        // The setters still raise notices, so writes to a disposed item are refused here.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Id is not observable, and PlaceholderBrush depends on it, which is why that brush is
        // raised by hand at the end.
        Id = id;
        Name = name;
        Description = description;
        Version = version;
        LoaderName = loaderName;
        PlayersCount = playersCount;
        Ping = ping;
        // Changing this also re-evaluates LaunchCommand through its attribute.
        IsOnline = isOnline;
        _launchButtonText = launchButtonText;
        OnPropertyChanged(nameof(LaunchButtonText));
        OnPropertyChanged(nameof(PlaceholderBrush));
    }

    public void SetSelected(bool isSelected)
    {
        IsSelected = isSelected;
    }

    public void SetSelectionHandler(Func<ServerPopularElementViewModel, CancellationToken, Task>? handler)
    {
        _selectionHandler = handler;
    }

    public void SetLaunchHandler(Func<ServerPopularElementViewModel, CancellationToken, Task>? handler)
    {
        _launchHandler = handler;
        // The handler field raises nothing by itself, so the command is told that CanLaunch may
        // have changed.
        LaunchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Шаг запуска на кнопке; null возвращает обычный текст.</summary>
    public void ReportLaunchStatus(string? status)
    {
        // Blank input becomes null, which CanLaunch needs to enable launching again; " Starting "
        // is stored as "Starting".
        LaunchStatus = string.IsNullOrWhiteSpace(status) ? null : status.Trim();
    }

    public Task LoadBannerAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The outcome, including failure or cancellation, shows up in BannerImage's state, not as
        // an exception from this task.
        return BannerImage.LoadAsync(
            uri,
            decodePixelWidth: 960,
            cachePolicy: ImageCachePolicy.MemoryAndDisk,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Has no CanExecute, so an offline server can still be selected.
    /// </summary>
    [RelayCommand]
    private Task SelectAsync(CancellationToken cancellationToken) =>
        _selectionHandler?.Invoke(this, cancellationToken) ?? Task.CompletedTask;

    /// <summary>
    /// While a launch status is shown, a second launch is blocked until ReportLaunchStatus(null)
    /// clears it.
    /// </summary>
    private bool CanLaunch() => !_disposed && IsOnline && LaunchStatus is null && _launchHandler is not null;

    [RelayCommand(CanExecute = nameof(CanLaunch))]
    private Task LaunchAsync(CancellationToken cancellationToken) =>
        _launchHandler?.Invoke(this, cancellationToken) ?? Task.CompletedTask;

    public void Dispose()
    {
        // A second Dispose returns here, so the banner is disposed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dropping both delegates stops the item from reaching its owner after disposal.
        _selectionHandler = null;
        _launchHandler = null;
        // Cancels any banner load still in progress.
        BannerImage.Dispose();
        GC.SuppressFinalize(this);
    }
}
