/*
 * Holds the observable appearance values the UI binds to, which Apply copies in from the launcher
 * settings. Apply clamps or normalizes each value. An unknown background mode becomes "none", and
 * so does image mode when no image could be loaded. The change hooks raise the derived flags, such
 * as ReduceMotion and the backdrop predicates, so their bindings refresh along with their sources.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.Images;
using SyneNix.Core.Models.Settings;

namespace SyneNix.App.Services.Theming;

/// <summary>Process-local interface state distinct from persisted launcher settings.</summary>
public sealed partial class AppearanceState : ObservableObject
{
    /// <summary>
    /// Settings hold the dim as a percent, which Apply clamps to this range and then divides by
    /// 100. For example, 60 becomes 70 and then 0.70.
    /// </summary>
    public const int MinBackgroundDim = 70, MaxBackgroundDim = 95;
    public static readonly IReadOnlyList<string> BackgroundModes = ["none", "gradient", "pattern", "image"];
    [ObservableProperty] public partial bool AnimationsEnabled { get; private set; } = true;
    [ObservableProperty] public partial bool ServerEffectsEnabled { get; private set; } = true;
    [ObservableProperty] public partial string BackgroundMode { get; private set; } = "none";
    [ObservableProperty] public partial Bitmap? BackgroundImage { get; private set; }
    [ObservableProperty] public partial double BackgroundDim { get; private set; } = .85;
    [ObservableProperty] public partial double UiScale { get; private set; } = 1;
    private string? _loadedImagePath;

    public bool ReduceMotion => !AnimationsEnabled;
    public bool ShowServerEffects => AnimationsEnabled && ServerEffectsEnabled;
    public bool HasBackdrop => BackgroundMode != "none";
    public bool IsGradientBackdrop => BackgroundMode == "gradient";
    public bool IsPatternBackdrop => BackgroundMode == "pattern";
    public bool IsImageBackdrop => BackgroundMode == "image" && BackgroundImage is not null;
    public void Apply(LauncherSettings settings)
    {
        ImageQualityPolicy.Current = settings.ImageQuality;
        AnimationsEnabled = settings.EnableAnimations;
        ServerEffectsEnabled = settings.EnableServerEffects;
        UiScale = ClampScale(settings.UiScale);
        BackgroundDim = Math.Clamp(settings.BackgroundDim, MinBackgroundDim, MaxBackgroundDim) / 100d;
        var requestedMode = BackgroundModes.Contains(settings.BackgroundMode) ? settings.BackgroundMode : "none";
        if (requestedMode == "image") LoadImage(settings.BackgroundImagePath);
        BackgroundMode = requestedMode == "image" && BackgroundImage is null ? "none" : requestedMode;
    }

    /// <summary>
    /// Scales outside 0.9 to 1.25, including NaN, reset to 1. Other scales round to the nearest
    /// 0.05: for example, 1.13 × 20 = 22.6, which rounds to 23 and gives 1.15.
    /// </summary>
    public static double ClampScale(double scale) => scale >= .9 && scale <= 1.25 ? Math.Round(scale * 20) / 20 : 1;

    private void LoadImage(string? path)
    {
        // Skips decoding again when the same path, compared without regard to case, is already
        // loaded. A changed path clears the old image first.
        if (string.Equals(path, _loadedImagePath, StringComparison.OrdinalIgnoreCase) && BackgroundImage is not null) return;
        BackgroundImage = null; _loadedImagePath = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // The path is stored only after a successful decode, so a file that failed is tried again
        // on the next Apply.
        try { BackgroundImage = ImageSafety.DecodeFileToWidth(path, 20L * 1024 * 1024, 2560, ImageSafety.PlayerPictures, ImageSafety.MaxPixels); _loadedImagePath = path; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or InvalidDataException) { BackgroundImage = null; }
    }

    private void NotifyBackdrop()
    {
        OnPropertyChanged(nameof(HasBackdrop));
        OnPropertyChanged(nameof(IsGradientBackdrop));
        OnPropertyChanged(nameof(IsPatternBackdrop));
        OnPropertyChanged(nameof(IsImageBackdrop));
    }
    partial void OnAnimationsEnabledChanged(bool value) { OnPropertyChanged(nameof(ReduceMotion)); OnPropertyChanged(nameof(ShowServerEffects)); }
    partial void OnServerEffectsEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowServerEffects));
    partial void OnBackgroundModeChanged(string value) => NotifyBackdrop();
    partial void OnBackgroundImageChanged(Bitmap? value) => NotifyBackdrop();
}
