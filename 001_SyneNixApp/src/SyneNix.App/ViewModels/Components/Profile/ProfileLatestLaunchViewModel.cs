/*
 * Holds the display state of a profile's most recent launch: a trimmed name, a launch type, a
 * bucketed "last launched" value and a cover image. Update sets all three values at once, and the
 * generated property setters call the partial On...Changed hooks at the bottom, which raise change
 * notifications for the computed text properties that depend on them. LoadCoverAsync passes
 * loading to the owned cover image view model at a fixed decode size, and Dispose releases that
 * image.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Controls.Images;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Profile;

public partial class ProfileLatestLaunchViewModel : ViewModelBase, IDisposable
{
    public ProfileLatestLaunchViewModel(IImageLoaderService imageLoader)
    {
        ArgumentNullException.ThrowIfNull(imageLoader);

        CoverImage = new FtImageSourceViewModel(imageLoader);
    }
    
    /// <summary>
    /// Protected constructor for derived types; the cover image is created without an image loader
    /// service.
    /// </summary>
    protected ProfileLatestLaunchViewModel()
    {
        CoverImage = new FtImageSourceViewModel();
    }

    public FtImageSourceViewModel CoverImage { get; }

    [ObservableProperty]
    public partial string Name { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial ProfileLatestLaunchType LaunchType { get; private set; }

    [ObservableProperty]
    public partial ProfileLatestLaunchTime LastLaunchTime { get; private set; }

    /// <summary>
    /// Any enum value not listed, including the default, falls through to the generic text.
    /// </summary>
    public string LaunchTypeText => LaunchType switch
    {
        ProfileLatestLaunchType.Server => Loc.T("Сервер"),
        ProfileLatestLaunchType.Modpack => Loc.T("Сборка"),
        _ => Loc.T("Запуск")
    };

    /// <summary>
    /// Values outside the listed cases get the same text as LongAgo.
    /// </summary>
    public string LastLaunchText => LastLaunchTime switch
    {
        ProfileLatestLaunchTime.Today => Loc.T("Запускалось сегодня"),
        ProfileLatestLaunchTime.Yesterday => Loc.T("Запускалось вчера"),
        ProfileLatestLaunchTime.SeveralDaysAgo => Loc.T("Запускалось несколько дней назад"),
        ProfileLatestLaunchTime.WeekAgo => Loc.T("Запускалось неделю назад"),
        ProfileLatestLaunchTime.MonthAgo => Loc.T("Запускалось месяц назад"),
        ProfileLatestLaunchTime.LongAgo => Loc.T("Запускалось давно"),
        _ => Loc.T("Запускалось давно")
    };

    /// <summary>
    /// Computed on each read, so bindings learn of changes only through the hooks below, which
    /// cover all three inputs.
    /// </summary>
    public string AccessibleText =>
        $"{LaunchTypeText} «{Name}». {LastLaunchText}.";

    public void Update(
        string name,
        ProfileLatestLaunchType launchType,
        ProfileLatestLaunchTime lastLaunchTime)
    {
        // Null, empty or whitespace names throw before any property is assigned, so a failed call
        // leaves the previous state intact.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Surrounding whitespace is removed, e.g. "  Alpha " is stored as "Alpha".
        Name = name.Trim();
        LaunchType = launchType;
        LastLaunchTime = lastLaunchTime;
    }

    public Task LoadCoverAsync(
        Uri uri,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // Decodes to 640x360 pixels and caches in memory and on disk.
        return CoverImage.LoadAsync(
            uri,
            decodePixelWidth: 640,
            decodePixelHeight: 360,
            cachePolicy: ImageCachePolicy.MemoryAndDisk,
            cancellationToken: cancellationToken);
    }

    public void Dispose()
    {
        CoverImage.Dispose();

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(AccessibleText));
    }

    partial void OnLaunchTypeChanged(ProfileLatestLaunchType value)
    {
        OnPropertyChanged(nameof(LaunchTypeText));
        OnPropertyChanged(nameof(AccessibleText));
    }

    partial void OnLastLaunchTimeChanged(ProfileLatestLaunchTime value)
    {
        OnPropertyChanged(nameof(LastLaunchText));
        OnPropertyChanged(nameof(AccessibleText));
    }
}
