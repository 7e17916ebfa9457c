/*
 * Wraps one saved game instance profile as a card and settings editor: the constructor copies the
 * profile's runtime settings into editable fields, builds the icon, banner and picker choices, and
 * stores callbacks that do the real work for play, save, delete, rename, duplicate, folder and
 * details. Commands only guard state and forward to those callbacks, passing this item back. Icon
 * and banner edits stay in memory as a pending file path or a remove flag until BuildIconMetadata
 * and the save callback consume them. Refresh swaps in a newer profile and resets those pending
 * edits, and change hooks re-raise the computed texts that depend on launch and banner state.
 */
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Instances;

public partial class InstanceItemViewModel : ViewModelBase
{
    /// <summary>
    /// Host-supplied callbacks that receive this item; every command checks for null first, so an
    /// item built without the optional ones still works and those commands become no-ops or report
    /// an error.
    /// </summary>
    private readonly Func<InstanceItemViewModel, CancellationToken, Task>? _play;
    private readonly Func<InstanceItemViewModel, Task>? _delete;
    private readonly Func<InstanceItemViewModel, Task>? _saveSettings;
    private readonly Func<InstanceItemViewModel, Task>? _openFolder;
    private readonly Func<InstanceItemViewModel, Task>? _rename;
    private readonly Func<InstanceItemViewModel, Task>? _duplicate;
    private readonly Func<InstanceItemViewModel, string, Task>? _openDetails;

    public const string OverviewSection = "overview";
    public const string SettingsSection = "settings";

    public InstanceItemViewModel(
        GameInstanceProfile profile,
        Func<InstanceItemViewModel, CancellationToken, Task> play,
        Func<InstanceItemViewModel, Task> delete,
        Func<InstanceItemViewModel, Task> saveSettings,
        Func<InstanceItemViewModel, Task>? openFolder = null,
        Func<InstanceItemViewModel, Task>? rename = null,
        Func<InstanceItemViewModel, Task>? duplicate = null,
        Func<InstanceItemViewModel, string, Task>? openDetails = null)
    {
        // Profile must be set before the lines below, because IsServerInstance, the icon and the
        // banner all read it.
        Profile = profile;
        _play = play;
        _delete = delete;
        _saveSettings = saveSettings;
        _openFolder = openFolder;
        _rename = rename;
        _duplicate = duplicate;
        _openDetails = openDetails;
        LoadSettings(profile.Runtime);
        Icon = BuildIconViewModel.For(profile, IsServerInstance);
        LocalBanner = BuildIconViewModel.LoadBanner(profile);
        GlyphChoices = BuildIconViewModel.Glyphs
            .Select(glyph => new IconChoiceViewModel(glyph, glyph, null, () => ChooseGlyph(glyph)))
            .ToArray();
        // One choice per palette entry: the value is the zero-based index as invariant text and
        // the label counts from one, so index 0 shows as colour 1.
        ColorChoices = Enumerable.Range(0, BuildIconViewModel.Palettes.Count)
            .Select(index => new IconChoiceViewModel(index.ToString(CultureInfo.InvariantCulture), Loc.F("Цвет {0}", index + 1),
                BuildIconViewModel.TileBrush(index), () => ChooseColor(index.ToString(CultureInfo.InvariantCulture))))
            .ToArray();
        // Setting Icon above already ran MarkChoices, but the choice lists were still empty then,
        // so selection is marked again now that they exist.
        MarkChoices();
    }

    public IReadOnlyList<IconChoiceViewModel> GlyphChoices { get; } = Array.Empty<IconChoiceViewModel>();

    public IReadOnlyList<IconChoiceViewModel> ColorChoices { get; } = Array.Empty<IconChoiceViewModel>();

    /// <summary>
    /// A glyph counts as selected only while no custom picture replaces it; a colour is matched by
    /// comparing its index text with the icon's colour index.
    /// </summary>
    private void MarkChoices()
    {
        foreach (IconChoiceViewModel glyph in GlyphChoices)
            glyph.IsSelected = glyph.Value == Icon.Glyph && !Icon.HasCustomImage;
        foreach (IconChoiceViewModel color in ColorChoices)
            color.IsSelected = color.Value == Icon.ColorIndex.ToString(CultureInfo.InvariantCulture);
    }

    public GameInstanceProfile Profile { get; private set; }

    public Guid Id => Profile.Instance.Id;

    public string Name => Profile.Instance.Name;

    public string VersionText => $"{LoaderDisplay(Profile.Instance.Loader)} · {Profile.Instance.MinecraftVersion}";

    public string PlayTimeText => Loc.T("В игре: ") + FormatMinutes(Profile.Instance.TotalPlayMinutes);

    public string LastPlayedText => Profile.Instance.LastPlayedAtUtc is { } lastPlayed
        ? Loc.T("Последний запуск: ") + lastPlayed.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : Loc.T("Ещё не запускался");

    /// <summary>
    /// Server builds are recognised only by this marker inside the directory path, compared
    /// case-insensitively.
    /// </summary>
    public bool IsServerInstance => Profile.Instance.Directory.Contains("ft-server-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty when there are no groups, so the card can hide the line.
    /// </summary>
    public string ModGroupsText => Profile.ModGroupIds.Count == 0 ? string.Empty : Loc.F("Групп модов: {0}", Profile.ModGroupIds.Count);

    // Parts of the version line, exposed separately so a localized UI can compose
    // "<Kind> · <Loader> <Version> · <Played>" without hard‑coding any language.
    public string LoaderText => LoaderDisplay(Profile.Instance.Loader);

    public string MinecraftVersion => Profile.Instance.MinecraftVersion;

    public string KindText => IsServerInstance ? Loc.T("Сервер") : Loc.T("Сборка");

    public string RecentSubtitle =>
        $"{KindText} · {LoaderText} {MinecraftVersion} · {ShortPlayedText}";

    /// <summary>
    /// While launching or running, the card subtitle reuses the play button text, which is why the
    /// launch-state hooks below also notify this property.
    /// </summary>
    public string CardSubtitle => IsLaunching || IsRunning
        ? PlayButtonText
        : $"{LoaderText} {MinecraftVersion} · {ShortPlayedText}";

    /// <summary>
    /// The play time part and its separator appear only when more than zero minutes are recorded,
    /// for example "2 ч 15 мин · вчера" versus just "вчера".
    /// </summary>
    public string ShortPlayedText =>
        (Profile.Instance.TotalPlayMinutes > 0 ? FormatMinutes(Profile.Instance.TotalPlayMinutes) + " · " : string.Empty)
        + RelativeLastPlayed(Profile.Instance.LastPlayedAtUtc);

    [ObservableProperty]
    public partial BuildIconViewModel Icon { get; private set; }

    /// <summary>Icon image editor: a temp PNG file awaiting save and the remove flag.</summary>
    public string? PendingIconImagePath { get; private set; }

    public bool RemoveIconImage { get; private set; }

    public event EventHandler? IconImageRequested;

    [ObservableProperty]
    public partial Bitmap? LocalBanner { get; private set; }

    [ObservableProperty] private Bitmap? catalogBanner;

    /// <summary>Banner to show in the card preview: the custom one when set, otherwise
    /// the catalog banner of the same mod, so a standard instance shows the same
    /// banner everywhere.</summary>
    public Bitmap? Banner => LocalBanner ?? CatalogBanner;

    public bool HasBanner => Banner is not null;

    /// <summary>True only when the build has its own banner, not the catalog one.</summary>
    public bool HasOwnBanner => LocalBanner is not null;

    /// <summary>Temp PNG awaiting save and the remove flag —
    /// the same editor flow as the icon.</summary>
    public string? PendingBannerPath { get; private set; }

    public bool RemoveBanner { get; private set; }

    public event EventHandler? BannerImageRequested;

    /// <summary>
    /// Banner, HasBanner and HasOwnBanner are computed, so they have no change events of their own
    /// and must be raised by hand.
    /// </summary>
    private void NotifyBanner()
    {
        OnPropertyChanged(nameof(Banner));
        OnPropertyChanged(nameof(HasBanner));
        OnPropertyChanged(nameof(HasOwnBanner));
    }

    [ObservableProperty]
    public partial bool IsLaunching { get; private set; }

    [ObservableProperty] private string launchStatus = string.Empty;

    /// <summary>True while this instance's game process is up; the play button
    /// locks into "game running" instead of being pressable again.</summary>
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string javaPath = string.Empty;
    [ObservableProperty] private decimal? minMemoryMb;
    [ObservableProperty] private decimal? maxMemoryMb;
    [ObservableProperty] private decimal? windowWidth;
    [ObservableProperty] private decimal? windowHeight;
    [ObservableProperty] private bool? fullscreen;
    [ObservableProperty] private string extraJvmArguments = string.Empty;
    [ObservableProperty] private string preLaunchCommand = string.Empty;
    [ObservableProperty] private string wrapperCommand = string.Empty;
    [ObservableProperty] private string postExitCommand = string.Empty;

    /// <summary>
    /// Idle shows play or running; during a launch, any non-blank status from the launcher wins
    /// over the generic launching text.
    /// </summary>
    public string PlayButtonText
    {
        get
        {
            if (!IsLaunching)
                return IsRunning ? Loc.T("Игра запущена") : Loc.T("Играть");
            if (!string.IsNullOrWhiteSpace(LaunchStatus))
                return LaunchStatus;
            return Loc.T("Запускаем…");
        }
    }

    /// <summary>
    /// Replaces the profile and throws away pending icon and banner edits, but leaves the edited
    /// runtime fields as they are; computed texts are re-raised because they read the profile
    /// directly.
    /// </summary>
    public void Refresh(GameInstanceProfile profile)
    {
        Profile = profile;
        Icon = BuildIconViewModel.For(profile, IsServerInstance);
        PendingIconImagePath = null;
        RemoveIconImage = false;
        LocalBanner = BuildIconViewModel.LoadBanner(profile);
        PendingBannerPath = null;
        RemoveBanner = false;
        OnPropertyChanged(nameof(ShortPlayedText));
        OnPropertyChanged(nameof(RecentSubtitle));
        OnPropertyChanged(nameof(CardSubtitle));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(PlayTimeText));
        OnPropertyChanged(nameof(LastPlayedText));
        OnPropertyChanged(nameof(ModGroupsText));
        OnPropertyChanged(nameof(Name));
    }

    /// <summary>
    /// Decimal editor values are cast to int, which drops any fraction (2048.7 becomes 2048); blank
    /// strings become null and AddDraslArguments is carried over unchanged from the profile, since
    /// this item has no field for it.
    /// </summary>
    public InstanceRuntimeSettings BuildRuntime()
        => new(
            Optional(JavaPath),
            MinMemoryMb is { } min ? (int)min : null,
            MaxMemoryMb is { } max ? (int)max : null,
            WindowWidth is { } width ? (int)width : null,
            WindowHeight is { } height ? (int)height : null,
            Fullscreen,
            Optional(ExtraJvmArguments),
            Optional(PreLaunchCommand),
            Optional(WrapperCommand),
            Optional(PostExitCommand),
            Profile.Runtime.AddDraslArguments);

    /// <summary>
    /// Returns the first failing check as a message or null when all pass; null numeric fields
    /// match no relational pattern, so empty fields always pass.
    /// </summary>
    public string? ValidateSettings()
    {
        // The path is checked trimmed, matching what Optional will store.
        if (!string.IsNullOrWhiteSpace(JavaPath) && !File.Exists(JavaPath.Trim()))
            return Loc.T("Файл Java не найден.");
        // For example a minimum of 4096 with a maximum of 2048 fails, and so does 256 on its own.
        if (MinMemoryMb is < 512 or > 65536 || MaxMemoryMb is < 512 or > 65536
            || MinMemoryMb is { } min && MaxMemoryMb is { } max && min > max)
            return Loc.T("Память: от 512 до 65536 МБ, максимум не меньше минимума.");
        if (WindowWidth is < 640 or > 7680 || WindowHeight is < 480 or > 4320)
            return Loc.T("Окно: ширина 640–7680, высота 480–4320.");
        return null;
    }

    [RelayCommand]
    private async Task PlayAsync(CancellationToken cancellationToken)
    {
        // IsLaunching blocks a second launch while the first is still awaited.
        if (_play is null || IsLaunching)
            return;

        IsLaunching = true;
        ErrorMessage = null;
        try
        {
            await _play(this, cancellationToken);
        }
        finally
        {
            IsLaunching = false;
            LaunchStatus = string.Empty;
        }
    }

    [RelayCommand]
    public void RevertSettings()
    {
        LoadSettings(Profile.Runtime);
        Icon = BuildIconViewModel.For(Profile, IsServerInstance);
        PendingIconImagePath = null;
        RemoveIconImage = false;
        if (PendingBannerPath is not null || RemoveBanner)
            LocalBanner = BuildIconViewModel.LoadBanner(Profile);
        PendingBannerPath = null;
        RemoveBanner = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private void ChooseGlyph(string? glyph)
    {
        if (glyph is null || !BuildIconViewModel.Glyphs.Contains(glyph))
            return;
        Icon = new BuildIconViewModel(glyph, Icon.ColorIndex, null);
        PendingIconImagePath = null;
        RemoveIconImage = true;
    }

    [RelayCommand]
    private void ChooseColor(string? index)
    {
        // The colour keeps the current glyph and custom picture; text that is not an integer is
        // ignored.
        if (!int.TryParse(index, out int value))
            return;
        Icon = new BuildIconViewModel(Icon.Glyph, value, Icon.CustomImage);
    }

    [RelayCommand]
    private void RequestIconImage()
        => IconImageRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ClearIconImage()
    {
        Icon = new BuildIconViewModel(Icon.Glyph, Icon.ColorIndex, null);
        PendingIconImagePath = null;
        RemoveIconImage = true;
    }

    [RelayCommand]
    private void RequestBannerImage()
        => BannerImageRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ClearBanner()
    {
        LocalBanner = null;
        PendingBannerPath = null;
        RemoveBanner = true;
    }

    /// <summary>A picked icon picture: previewed now, written on save.</summary>
    public void SetPendingIconImage(string path)
    {
        // Previews the picture decoded at 128 pixels wide, with an 8 MiB byte limit, while the
        // file itself is only remembered by path.
        Icon = new BuildIconViewModel(Icon.Glyph, Icon.ColorIndex, BuildIconViewModel.TryLoad(path, maxBytes: 8 * 1024 * 1024, decodeWidth: 128));
        PendingIconImagePath = path;
        RemoveIconImage = false;
    }

    /// <summary>A picked banner picture: previewed now, written on save.</summary>
    public void SetPendingBanner(string path)
    {
        // Same flow as the icon, but decoded at 640 pixels wide for the larger preview.
        LocalBanner = BuildIconViewModel.TryLoad(path, maxBytes: 8 * 1024 * 1024, decodeWidth: 640);
        PendingBannerPath = path;
        RemoveBanner = false;
    }

    /// <summary>
    /// Describes what the saved instance should reference: glyph and colour always, and each image
    /// key only when that image is neither removed nor absent.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildIconMetadata()
    {
        // A pending path alone is enough, so a newly picked picture counts even before the profile
        // has one.
        bool hasImage = !RemoveIconImage && (PendingIconImagePath is not null || Icon.HasCustomImage);
        var metadata = new Dictionary<string, string>
        {
            ["ft.icon.glyph"] = Icon.Glyph,
            ["ft.icon.color"] = Icon.ColorIndex.ToString(CultureInfo.InvariantCulture),
        };
        if (hasImage)
            metadata["ft.icon.image"] = ".ft-icon.png";
        if (!RemoveBanner && (PendingBannerPath is not null || LocalBanner is not null))
            metadata["ft.banner.image"] = ".ft-banner.png";
        return metadata;
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Invalid input stops here with the message shown and the save callback never called.
        if (ValidateSettings() is { } error)
        {
            ErrorMessage = error;
            return;
        }

        ErrorMessage = null;
        if (_saveSettings is not null)
            await _saveSettings(this);
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        // Without a folder callback the user gets an explanatory error instead of nothing.
        if (_openFolder is not null)
            await _openFolder(this);
        else
            ReportError(Loc.T("Папка сборки не проверена. Откройте сборку из раздела «Сборки»."));
    }

    [RelayCommand]
    private Task OpenDetailsAsync()
        => _openDetails?.Invoke(this, OverviewSection) ?? Task.CompletedTask;

    [RelayCommand]
    private Task OpenSettingsAsync()
        => _openDetails?.Invoke(this, SettingsSection) ?? Task.CompletedTask;

    [RelayCommand]
    private Task StartRenameAsync()
        => RunAsync(_rename);

    [RelayCommand]
    private Task DuplicateAsync()
        => RunAsync(_duplicate);

    [RelayCommand]
    private Task AskDeleteAsync()
        => RunAsync(_delete);

    /// <summary>
    /// Rename, duplicate and delete share IsBusy, so while one is awaited the others return
    /// immediately; the flag is cleared in finally even when the action throws.
    /// </summary>
    private async Task RunAsync(Func<InstanceItemViewModel, Task>? action)
    {
        if (action is null || IsBusy)
            return;

        IsBusy = true;
        try
        {
            await action(this);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void ReportError(string message)
    {
        ErrorMessage = message;
    }

    public void ClearError()
    {
        ErrorMessage = null;
    }

    /// <summary>
    /// Null strings become empty text so the editors always bind to a value; Optional turns blanks
    /// back into null in BuildRuntime.
    /// </summary>
    private void LoadSettings(InstanceRuntimeSettings runtime)
    {
        JavaPath = runtime.JavaPath ?? string.Empty;
        MinMemoryMb = runtime.MinMemoryMb;
        MaxMemoryMb = runtime.MaxMemoryMb;
        WindowWidth = runtime.WindowWidth;
        WindowHeight = runtime.WindowHeight;
        Fullscreen = runtime.Fullscreen;
        ExtraJvmArguments = runtime.ExtraJvmArguments ?? string.Empty;
        PreLaunchCommand = runtime.PreLaunchCommand ?? string.Empty;
        WrapperCommand = runtime.WrapperCommand ?? string.Empty;
        PostExitCommand = runtime.PostExitCommand ?? string.Empty;
    }

    /// <summary>Compact played-ago for the recents list. Floor of one „день назад“:
    /// playing at 23:55 and looking again at 00:05 still reads as yesterday.</summary>
    public static string RelativeLastPlayed(DateTimeOffset? lastPlayedUtc)
    {
        if (lastPlayedUtc is null)
            return Loc.T("ещё не запускалась");
        // Both sides are calendar dates, so the difference is a whole number of days; a future
        // timestamp gives zero or less and reads as today.
        var days = (DateTime.Today - lastPlayedUtc.Value.ToLocalTime().Date).TotalDays;
        // Worked cases: 1 gives yesterday, 3 gives "3 дн. назад", 20 gives floor(20 / 7) = 2
        // weeks, and 31 or more gives the long-ago text.
        return days switch
        {
            <= 0 => Loc.T("сегодня"),
            1 => Loc.T("вчера"),
            < 7 => Loc.F("{0:0} дн. назад", days),
            < 31 => Loc.F("{0:0} нед. назад", Math.Floor(days / 7)),
            _ => Loc.T("давно"),
        };
    }

    /// <summary>
    /// Whole hours plus two-digit minutes from 60 up: 135 gives "2 ч 15 мин", 65 gives "1 ч 05
    /// мин", 59 stays "59 мин".
    /// </summary>
    public static string FormatMinutes(int minutes)
        => minutes >= 60
            ? Loc.F("{0} ч {1:00} мин", minutes / 60, minutes % 60)
            : Loc.F("{0} мин", minutes);

    /// <summary>
    /// Matching ignores case and surrounding spaces, and any unrecognised loader name is shown as
    /// Vanilla.
    /// </summary>
    public static string LoaderDisplay(string loader) => loader.Trim().ToLowerInvariant() switch
    {
        "fabric" => "Fabric",
        "quilt" => "Quilt",
        "forge" => "Forge",
        "neoforge" => "NeoForge",
        _ => "Vanilla",
    };

    /// <summary>
    /// Whitespace-only input becomes null, anything else is stored trimmed.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps the picker highlights in step with every icon replacement, including those from
    /// Refresh and RevertSettings.
    /// </summary>
    partial void OnIconChanged(BuildIconViewModel value) => MarkChoices();

    partial void OnLocalBannerChanged(Bitmap? value) => NotifyBanner();

    partial void OnCatalogBannerChanged(Bitmap? value) => NotifyBanner();

    /// <summary>
    /// PlayButtonText and CardSubtitle are computed from IsLaunching, LaunchStatus and IsRunning,
    /// so each of those three hooks raises both.
    /// </summary>
    partial void OnIsLaunchingChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(CardSubtitle));
    }

    partial void OnLaunchStatusChanged(string value)
    {
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(CardSubtitle));
    }

    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(CardSubtitle));
    }
}
