/*
 * Backs the settings page. ActivateAsync copies the settings record into observable properties
 * while _loading blocks writes. After that, each property's change hook builds a new record with a
 * `with` expression and queues a save. Saves are chained through _saving, so they run one after
 * another and each writes the full, latest record; after a successful save the appearance state
 * and the stored-secret flags are refreshed. Theme, accent, layout, navigation and sound choices
 * go to the theme service's profile instead: they are applied at once, saved separately, and read
 * back through ApplyProfile. Each choice list pairs a static id array with a display list in the
 * same order, mapped through IndexOf and Pick.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.ViewModels.Components.Settings;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Presentation.Mvvm;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Sound;
using SyneNix.App.Services.Theming;
using SyneNix.App.Views.Windows;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;
using SyneNix.Theming.Models;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Ties a settings property name to its category, presentation, effect and display label.
/// </summary>
public sealed record SettingDescriptor(string Property, SettingsCategory Category, SettingPresentation Presentation, SettingEffect Effect, string Label);

/// <summary>
/// A label and value pair shown as a read-only row: about info, data folders, update details and
/// operator values.
/// </summary>
public sealed record SettingValueRow(string Label, string Value);

/// <summary>Страница «Настройки»: каждое изменение сразу записывается в settings.json (ключи — в хранилище секретов),
/// оформление — в профиль внешнего вида.</summary>
public sealed partial class SettingsViewModel : PageViewModelBase
{
    /// <summary>
    /// Size cap passed to ImageSafety.ReadFile: 20 * 1024 * 1024 = 20,971,520 bytes, computed as a
    /// long.
    /// </summary>
    private const long MaxBackgroundBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Each id array lines up index by index with its display list below. For example,
    /// JavaPolicyIds[1] "newest" belongs to JavaPolicies[1], so both must keep the same order and
    /// length.
    /// </summary>
    private static readonly string[] LanguageIds = [.. Loc.Choices];
    private static readonly string[] JavaPolicyIds = ["recommended", "newest"];
    private static readonly string[] JavaProviderIds =
        [nameof(JavaRuntimeProvider.AdoptiumTemurin), nameof(JavaRuntimeProvider.AzulZulu), nameof(JavaRuntimeProvider.Mojang)];
    /// <summary>
    /// Package type ids come from the enum names. The display list shows the same names in upper
    /// case.
    /// </summary>
    private static readonly string[] JavaPackageTypeIds = Enum.GetNames<JavaRuntimePackageType>();
    private static readonly string[] DeletePolicyIds = ["ask", "keep", "delete"];
    private static readonly string[] ClientModsModeIds = ["off", "suggest", "auto"];
    /// <summary>
    /// Values in megabytes. The display turns 1024 and 2048 into 1 and 2 GB through integer
    /// division and shows smaller values in MB.
    /// </summary>
    private static readonly int[] CacheLimitValues = [128, 256, 512, 1024, 2048];
    /// <summary>
    /// The first id is the default layout of a new settings record; the second is the
    /// selected-build layout constant.
    /// </summary>
    private static readonly string[] HomeLayoutIds = [new LauncherSettings().HomeLayout, PlayViewModel.SelectedBuildLayout];
    /// <summary>
    /// Scale factors. ActivateAsync uses index 0 when the stored scale, after clamping, matches
    /// none of them exactly.
    /// </summary>
    private static readonly double[] UiScaleValues = [0.9, 1.0, 1.1, 1.25];
    private static readonly int[] SoundVolumeValues = [20, 40, 60, 80, 100];

    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themes;
    private readonly AppearanceState _appearance;
    private readonly ILauncherSelfUpdate _updates;
    private readonly ISupportReportService _support;
    private readonly SoundNotifier _sound;
    private readonly BuildModsService _buildMods;
    private readonly AppPaths _paths;
    /// <summary>
    /// The latest full settings record, or null until ActivateAsync has run; Change ignores edits
    /// while it is null.
    /// </summary>
    private LauncherSettings? _settings;
    /// <summary>
    /// Result of the last update check. InstallUpdate does nothing while it is null, and changing
    /// the channel clears it.
    /// </summary>
    private LauncherUpdateInfo? _update;
    /// <summary>
    /// The last save in the chain. It is awaited before reloading, before an update check and
    /// before an old background file is deleted.
    /// </summary>
    private Task _saving = Task.CompletedTask;
    /// <summary>
    /// While true, change hooks only update the UI and write nothing. It is set during loading and
    /// around assignments made by code.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(
        ISettingsService settingsService,
        IThemeService themes,
        AppearanceState appearance,
        ILauncherSelfUpdate updates,
        ISupportReportService support,
        SoundNotifier sound,
        BuildModsService buildMods,
        AppPaths paths)
    {
        _settingsService = settingsService;
        _themes = themes;
        _appearance = appearance;
        _updates = updates;
        _support = support;
        _sound = sound;
        _buildMods = buildMods;
        _paths = paths;
        Title = Loc.T("Настройки");
        LauncherVersion = Loc.F("Версия {0}", updates.CurrentVersion);
        AboutRows =
        [
            new SettingValueRow(Loc.T("Система"), RuntimeInformation.OSDescription),
            new SettingValueRow(Loc.T("Архитектура"), RuntimeInformation.OSArchitecture.ToString()),
            new SettingValueRow(".NET", RuntimeInformation.FrameworkDescription)
        ];
    }

    public static IReadOnlyList<string> Languages { get; } = [Loc.T("Как в системе"), "Русский", "English"];

    public static IReadOnlyList<string> JavaPolicies { get; } = [Loc.T("Рекомендуемая"), Loc.T("Новейшая")];

    public static IReadOnlyList<string> JavaProviders { get; } = ["Eclipse Adoptium Temurin", "Azul Zulu", "Mojang"];

    public static IReadOnlyList<string> JavaPackageTypes { get; } = [.. JavaPackageTypeIds.Select(id => id.ToUpperInvariant())];

    public static IReadOnlyList<string> DeletePolicies { get; } = [Loc.T("Спрашивать"), Loc.T("Оставлять файлы"), Loc.T("Удалять с файлами")];

    public static IReadOnlyList<string> ClientModsModes { get; } = [Loc.T("Не предлагать"), Loc.T("Предлагать при создании сборки"), Loc.T("Добавлять сразу")];

    /// <summary>
    /// Example: 512 is shown in megabytes, and 2048 as 2 gigabytes.
    /// </summary>
    public static IReadOnlyList<string> CacheLimits { get; } = [.. CacheLimitValues.Select(mb => mb < 1024 ? Loc.F("{0} МБ", mb) : Loc.F("{0} ГБ", mb / 1024))];

    /// <summary>
    /// Names follow the enum's value order; SelectedPasteServiceIndex is a position in
    /// Enum.GetValues, not a numeric value.
    /// </summary>
    public static IReadOnlyList<string> PasteServices { get; } = [.. Enum.GetValues<LauncherPasteService>().Select(GameConsoleWindow.PasteServiceName)];

    public static IReadOnlyList<string> HomeLayouts { get; } = [Loc.T("Витрина серверов"), Loc.T("Выбранная сборка")];

    /// <summary>
    /// Display names follow the order of BuiltinThemes.All, so SelectedTheme indexes that list
    /// directly; an id not matched falls to the last name.
    /// </summary>
    public static IReadOnlyList<string> Themes { get; } = [.. BuiltinThemes.All.Select(theme => theme.Id switch
    {
        BuiltinThemes.Light => Loc.T("Светлая"),
        BuiltinThemes.Retro => Loc.T("Ретро"),
        BuiltinThemes.Contrast => Loc.T("Высокий контраст"),
        BuiltinThemes.Minimal => Loc.T("Минимальная"),
        BuiltinThemes.Pixel => Loc.T("Пиксель"),
        BuiltinThemes.Showcase => Loc.T("Витрина"),
        BuiltinThemes.Workshop => Loc.T("Мастерская"),
        _ => Loc.T("Графит")
    })];

    /// <summary>Готовые акценты <see cref="ThemeService.Accents"/> и последним — свой цвет.</summary>
    public static IReadOnlyList<string> Accents { get; } = [.. ThemeService.Accents.Select(id => id switch
    {
        "teal" => Loc.T("Бирюзовый"),
        "emerald" => Loc.T("Изумрудный"),
        "amber" => Loc.T("Янтарный"),
        "rose" => Loc.T("Розовый"),
        "sky" => Loc.T("Небесный"),
        _ => Loc.T("Как в теме")
    }), Loc.T("Свой цвет")];

    /// <summary>
    /// The order follows AppearanceState.BackgroundModes, which the index properties and Pick rely
    /// on.
    /// </summary>
    public static IReadOnlyList<string> BackgroundModes { get; } = [.. AppearanceState.BackgroundModes.Select(id => id switch
    {
        "gradient" => Loc.T("Градиент"),
        "pattern" => Loc.T("Узор"),
        "image" => Loc.T("Своя картинка"),
        _ => Loc.T("Без фона")
    })];

    /// <summary>
    /// Rounded percentages: 0.9 gives 90 and 1.25 gives 125.
    /// </summary>
    public static IReadOnlyList<string> UiScales { get; } = [.. UiScaleValues.Select(scale => Loc.F("{0} %", (int)Math.Round(scale * 100)))];

    public static IReadOnlyList<string> Densities { get; } = [.. AppearanceProfile.Densities.Select(id => id switch
    {
        "compact" => Loc.T("Компактная"),
        "comfortable" => Loc.T("Просторная"),
        _ => Loc.T("Обычная")
    })];

    public static IReadOnlyList<string> Corners { get; } = [.. AppearanceProfile.Radii.Select(id => id switch
    {
        "square" => Loc.T("Прямые"),
        "small" => Loc.T("Небольшие"),
        _ => Loc.T("Мягкие")
    })];

    public static IReadOnlyList<string> HeadingFonts { get; } = [.. AppearanceProfile.HeadingFonts.Select(id => id == "system" ? Loc.T("Системный") : Loc.T("Шрифт темы"))];

    public static IReadOnlyList<string> NavStyles { get; } = [.. AppearanceProfile.NavStyles.Select(id => id == "top" ? Loc.T("Сверху") : Loc.T("Слева"))];

    public static IReadOnlyList<string> SoundVolumeTexts { get; } = [.. SoundVolumeValues.Select(volume => Loc.F("{0} %", volume))];

    // Общие.
    [ObservableProperty] public partial int SelectedLanguageIndex { get; set; }
    [ObservableProperty] public partial bool HideLauncherWhileGameRunning { get; set; }
    [ObservableProperty] public partial bool CloseLauncherOnGameExit { get; set; }
    [ObservableProperty] public partial bool ShowConsoleOnStart { get; set; }
    [ObservableProperty] public partial bool ShowConsoleOnCrash { get; set; }
    [ObservableProperty] public partial bool RememberGameCrashes { get; set; }
    [ObservableProperty] public partial bool HideConsoleOnCleanExit { get; set; }

    public IReadOnlyList<SettingValueRow> AboutRows { get; }

    public string LauncherVersion { get; }

    // Оформление и звук.
    [ObservableProperty] public partial int SelectedHomeLayout { get; set; }
    [ObservableProperty] public partial int SelectedTheme { get; set; }
    [ObservableProperty] public partial int SelectedAccent { get; set; }
    [ObservableProperty] public partial string CustomAccentText { get; set; } = string.Empty;
    [ObservableProperty] public partial string? CustomAccentStatus { get; private set; }
    [ObservableProperty] public partial int SelectedBackground { get; set; }
    [ObservableProperty] public partial string BackgroundImageName { get; private set; } = string.Empty;
    [ObservableProperty] public partial int BackgroundDim { get; set; }
    [ObservableProperty] public partial int SelectedUiScale { get; set; }
    [ObservableProperty] public partial int SelectedDensity { get; set; }
    [ObservableProperty] public partial int SelectedCorner { get; set; }
    [ObservableProperty] public partial int SelectedHeadingFont { get; set; }
    [ObservableProperty] public partial int SelectedNavStyle { get; set; }
    [ObservableProperty] public partial bool IsSoundsEnabled { get; set; }
    [ObservableProperty] public partial int SelectedSoundVolume { get; set; }
    [ObservableProperty] public partial bool IsSoundsQuietInGame { get; set; }
    [ObservableProperty] public partial string? CustomThemeStatus { get; private set; }
    [ObservableProperty] public partial bool HasCustomTheme { get; private set; }

    /// <summary>Готовые акценты есть только у тёмной и светлой тем.</summary>
    public bool IsAccentSelectable => _themes.CurrentTheme is FtThemeKind.Dark or FtThemeKind.Light && !HasCustomTheme;

    /// <summary>
    /// The custom entry is the last item of Accents, one past the preset accents, so it is selected
    /// when the index equals Count - 1.
    /// </summary>
    public bool IsCustomAccentVisible => IsAccentSelectable && SelectedAccent == Accents.Count - 1;

    /// <summary>
    /// Compares against the position of "image" in the modes list, not against a fixed number.
    /// </summary>
    public bool IsBackgroundImageVisible => SelectedBackground == IndexOf(AppearanceState.BackgroundModes, "image");

    /// <summary>
    /// The dim control is shown for any background index above 0.
    /// </summary>
    public bool IsBackgroundDimVisible => SelectedBackground > 0;

    public bool CanUseSounds => _sound.IsSupported;

    public string SoundsDescription => CanUseSounds
        ? Loc.T("Короткие сигналы при запуске игры и по окончании загрузок.")
        : Loc.T("На этом компьютере не найден проигрыватель звука, поэтому звуки недоступны.");

    // Аккаунт и друзья.
    [ObservableProperty] public partial bool FriendPresenceEnabled { get; set; }
    /// <summary>
    /// Set only in ActivateAsync, from whether a presence server address can be resolved.
    /// </summary>
    [ObservableProperty] public partial bool CanChangeFriendPresence { get; private set; }
    [ObservableProperty] public partial string FriendPresenceEffectText { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool ShareServerWithFriends { get; set; }

    // Игра и Java.
    [ObservableProperty] public partial int WindowWidth { get; set; }
    [ObservableProperty] public partial int WindowHeight { get; set; }
    [ObservableProperty] public partial bool Fullscreen { get; set; }
    [ObservableProperty] public partial int MinMemoryMb { get; set; }
    [ObservableProperty] public partial int MaxMemoryMb { get; set; }
    [ObservableProperty] public partial int JavaPolicyIndex { get; set; }
    [ObservableProperty] public partial bool AutoDownloadJava { get; set; }
    [ObservableProperty] public partial int JavaProviderIndex { get; set; }
    [ObservableProperty] public partial int JavaPackageTypeIndex { get; set; }
    [ObservableProperty] public partial string JavaPath { get; set; } = string.Empty;

    // Загрузки и хранилище. Поле ключа пустое: пустое оставляет сохранённый ключ, новый заменяет его.
    [ObservableProperty] public partial string CurseForgeKeyInput { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasCurseForgeKey { get; private set; }
    [ObservableProperty] public partial bool ShowCurseForgeNotice { get; set; }
    [ObservableProperty] public partial string ModrinthTokenInput { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasModrinthToken { get; private set; }
    [ObservableProperty] public partial string TechnicKeyInput { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasTechnicKey { get; private set; }
    [ObservableProperty] public partial string ResourceMirrorUrl { get; set; } = string.Empty;
    [ObservableProperty] public partial bool UseMirrorForVersionList { get; set; }
    [ObservableProperty] public partial string LegacyFmlMirrorUrl { get; set; } = string.Empty;
    [ObservableProperty] public partial string? StorageUsageText { get; private set; }
    [ObservableProperty] public partial int StorageLimitGb { get; set; }
    [ObservableProperty] public partial int InstanceCountLimit { get; set; }
    [ObservableProperty] public partial int DeletePolicyIndex { get; set; }
    [ObservableProperty] public partial int ClientModsModeIndex { get; set; }
    [ObservableProperty] public partial int CacheLimitIndex { get; set; }
    /// <summary>
    /// Holds the data root row first, then the read-only values of the downloads and storage
    /// category.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<SettingValueRow> DataFolders { get; private set; } = [];

    public ObservableCollection<ClientPackageModViewModel> ClientPackageMods { get; } = [];

    /// <summary>
    /// The collection does not notify this property; ActivateAsync and RemoveClientPackageModAsync
    /// raise it by hand after changing the list.
    /// </summary>
    public bool HasClientPackageMods => ClientPackageMods.Count > 0;

    /// <summary>
    /// Each placeholder depends on its Has* flag, and the matching Has*Changed hook raises the
    /// placeholder's change.
    /// </summary>
    public string CurseForgeKeyPlaceholder => SecretPlaceholder(HasCurseForgeKey);

    public string ModrinthTokenPlaceholder => SecretPlaceholder(HasModrinthToken);

    public string TechnicKeyPlaceholder => SecretPlaceholder(HasTechnicKey);

    // Обновления.
    [ObservableProperty] public partial string? UpdateStatus { get; private set; }
    [ObservableProperty] public partial double UpdateProgress { get; private set; }
    [ObservableProperty] public partial bool IsUpdateBusy { get; private set; }
    [ObservableProperty] public partial bool IsUpdateReady { get; private set; }
    [ObservableProperty] public partial bool UseBetaChannel { get; set; }
    [ObservableProperty] public partial IReadOnlyList<SettingValueRow> UpdateDetails { get; private set; } = [];

    // Конфиденциальность и поддержка.
    [ObservableProperty] public partial int SelectedPasteServiceIndex { get; set; }
    [ObservableProperty] public partial string PasteApiToken { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasPasteApiToken { get; private set; }
    [ObservableProperty] public partial string SupportEmail { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool IsSupportConsentVisible { get; private set; }
    [ObservableProperty] public partial string? SupportStatusText { get; private set; }

    public string PasteTokenPlaceholder => SecretPlaceholder(HasPasteApiToken);

    // Расширенные.
    [ObservableProperty] public partial string CustomJvmArguments { get; set; } = string.Empty;
    [ObservableProperty] public partial string PreLaunchCommand { get; set; } = string.Empty;
    [ObservableProperty] public partial string WrapperCommand { get; set; } = string.Empty;
    [ObservableProperty] public partial string PostExitCommand { get; set; } = string.Empty;
    [ObservableProperty] public partial IReadOnlyList<SettingValueRow> OperatorValues { get; private set; } = [];

    public string UnusedSettingsText => Loc.F("Эта версия лаунчера не использует значения settings.json: {0}.", string.Join(", ", SettingsCatalog.UnusedLabels));

    public string SupportConsentText => _support.ContentsDescription;

    public override async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Waits for queued saves, so the file read below already holds every earlier edit.
        await _saving;
        var settings = await _settingsService.LoadAsync(cancellationToken);
        _settings = settings;
        // _settings is assigned before loading starts. Each assignment in the try block raises its
        // change hook, and the hooks return early through Change or ChangeProfile.
        _loading = true;
        try
        {
            SelectedLanguageIndex = IndexOf(LanguageIds, settings.Language);
            HideLauncherWhileGameRunning = settings.HideLauncherOnGameStart;
            CloseLauncherOnGameExit = settings.CloseLauncherOnGameExit;
            ShowConsoleOnStart = settings.ShowConsoleOnGameStart;
            ShowConsoleOnCrash = settings.ShowConsoleOnCrash;
            RememberGameCrashes = settings.RememberGameCrashes;
            HideConsoleOnCleanExit = settings.HideConsoleWhenGameCloses;

            // ApplyProfile restores _loading to its value on entry, which is true here, so
            // suppression continues for the rest of the block.
            ApplyProfile();
            SelectedHomeLayout = IndexOf(HomeLayoutIds, settings.HomeLayout);
            SelectedBackground = IndexOf(AppearanceState.BackgroundModes, settings.BackgroundMode);
            BackgroundImageName = Path.GetFileName(settings.BackgroundImagePath);
            // Keeps the dim value inside the AppearanceState range before it reaches the slider.
            BackgroundDim = Math.Clamp(settings.BackgroundDim, AppearanceState.MinBackgroundDim, AppearanceState.MaxBackgroundDim);
            // Math.Max turns a missing match (-1) into index 0.
            SelectedUiScale = Math.Max(0, Array.IndexOf(UiScaleValues, AppearanceState.ClampScale(settings.UiScale)));

            FriendPresenceEnabled = settings.EnableFriendPresence;
            // The address is resolved as if presence were on, so the toggle is offered whenever an
            // address is configured, even while presence is currently off.
            CanChangeFriendPresence = WebSocketFriendPresenceService.ResolveAddress(settings with { EnableFriendPresence = true }) is not null;
            FriendPresenceEffectText = CanChangeFriendPresence
                ? SettingsCatalog.AfterSignInText
                : Loc.T("Адрес сервера статусов не задан в settings.json.");
            ShareServerWithFriends = settings.ShareServerWithFriends;

            WindowWidth = settings.GameWindowWidth;
            WindowHeight = settings.GameWindowHeight;
            Fullscreen = settings.Fullscreen;
            MinMemoryMb = settings.MinMemoryMb;
            MaxMemoryMb = settings.MaxMemoryMb;
            JavaPolicyIndex = IndexOf(JavaPolicyIds, settings.JavaSelectionPolicy);
            AutoDownloadJava = settings.AutoDownloadJava;
            JavaProviderIndex = IndexOf(JavaProviderIds, settings.PreferredJavaProvider);
            JavaPackageTypeIndex = IndexOf(JavaPackageTypeIds, settings.PreferredJavaPackageType);
            JavaPath = settings.JavaPath;

            // Secret inputs always start empty; whether a value is stored shows only through the
            // Has* flags set by ApplySecrets.
            CurseForgeKeyInput = string.Empty;
            ModrinthTokenInput = string.Empty;
            TechnicKeyInput = string.Empty;
            PasteApiToken = string.Empty;
            ApplySecrets(settings);
            ShowCurseForgeNotice = settings.ShowCurseForgeNotice;
            ResourceMirrorUrl = settings.ResourceMirrorBaseUrl;
            UseMirrorForVersionList = settings.AllowCommunityMirrors;
            LegacyFmlMirrorUrl = settings.LegacyFmlLibraryBaseUrl;
            StorageLimitGb = settings.InstancesStorageLimitGb;
            InstanceCountLimit = settings.MaxInstanceCount;
            DeletePolicyIndex = IndexOf(DeletePolicyIds, settings.InstanceDeletePolicy);
            ClientModsModeIndex = IndexOf(ClientModsModeIds, settings.ClientModsMode);
            // A limit not in CacheLimitValues shows as the first entry, 128 MB.
            CacheLimitIndex = Math.Max(0, Array.IndexOf(CacheLimitValues, settings.ImageCacheLimitMb));
            DataFolders = [new SettingValueRow(Loc.T("Папка данных"), _paths.Root), .. SettingsCatalog.ReadOnlyValues(settings, SettingsCategory.DownloadsStorage)];

            // The match ignores case; any value other than "beta" shows as the stable channel.
            UseBetaChannel = string.Equals(settings.UpdateChannel, "beta", StringComparison.OrdinalIgnoreCase);
            ApplyUpdateDetails();

            SelectedPasteServiceIndex = Math.Max(0, Array.IndexOf(Enum.GetValues<LauncherPasteService>(), settings.PasteService));
            SupportEmail = settings.SupportEmail;

            CustomJvmArguments = settings.CustomJvmArguments;
            PreLaunchCommand = settings.PreLaunchCommand;
            WrapperCommand = settings.WrapperCommand;
            PostExitCommand = settings.PostExitCommand;
            OperatorValues = SettingsCatalog.ReadOnlyValues(settings, SettingsCategory.Advanced);
        }
        finally
        {
            // Runs even when an assignment throws, so later edits still save.
            _loading = false;
        }

        // The mod package is read after loading ends; it does not touch the settings record.
        ClientPackageMods.Clear();
        foreach (var entry in await _buildMods.GetPackageAsync(cancellationToken))
        {
            ClientPackageMods.Add(new ClientPackageModViewModel(entry, RemoveClientPackageModAsync));
        }

        OnPropertyChanged(nameof(HasClientPackageMods));
        // Runs the recursive size scan on the thread pool, so a large instances folder does not
        // block the UI thread.
        StorageUsageText = await Task.Run(() => DescribeStorage(settings), cancellationToken);
    }

    /// <summary>
    /// Pick clamps the index, so -1 saves LanguageIds[0].
    /// </summary>
    partial void OnSelectedLanguageIndexChanged(int value) => Change(settings => settings with { Language = Pick(LanguageIds, value) });

    partial void OnHideLauncherWhileGameRunningChanged(bool value) => Change(settings => settings with { HideLauncherOnGameStart = value });

    partial void OnCloseLauncherOnGameExitChanged(bool value) => Change(settings => settings with { CloseLauncherOnGameExit = value });

    partial void OnShowConsoleOnStartChanged(bool value) => Change(settings => settings with { ShowConsoleOnGameStart = value });

    partial void OnShowConsoleOnCrashChanged(bool value) => Change(settings => settings with { ShowConsoleOnCrash = value });

    partial void OnRememberGameCrashesChanged(bool value) => Change(settings => settings with { RememberGameCrashes = value });

    partial void OnHideConsoleOnCleanExitChanged(bool value) => Change(settings => settings with { HideConsoleWhenGameCloses = value });

    partial void OnSelectedHomeLayoutChanged(int value) => Change(settings => settings with { HomeLayout = Pick(HomeLayoutIds, value) });

    /// <summary>
    /// Indexes outside BuiltinThemes.All, such as -1 when a custom theme is active, apply nothing.
    /// </summary>
    partial void OnSelectedThemeChanged(int value) => ChangeProfile(() =>
    {
        if (value >= 0 && value < BuiltinThemes.All.Count)
        {
            _themes.ApplyTheme(ThemeService.Parse(BuiltinThemes.All[value].LegacyId));
        }
    });

    /// <summary>
    /// Visibility is refreshed even during loading. Only preset indices apply an accent; the last
    /// entry waits for text in CustomAccentText.
    /// </summary>
    partial void OnSelectedAccentChanged(int value)
    {
        OnPropertyChanged(nameof(IsCustomAccentVisible));
        if (value >= 0 && value < ThemeService.Accents.Count)
        {
            ChangeProfile(() => _themes.ApplyAccent(ThemeService.Accents[value]));
        }
    }

    /// <summary>
    /// No check while loading, because ApplyProfile assigns this text.
    /// </summary>
    partial void OnCustomAccentTextChanged(string value)
    {
        if (_loading)
        {
            return;
        }

        // Invalid text shows a hint and leaves the current accent unchanged; valid text is applied
        // in the form RgbColor.ToString produces.
        if (!RgbColor.TryParse(value.Trim(), out var color))
        {
            CustomAccentStatus = Loc.T("Введите цвет в формате #RRGGBB.");
            return;
        }

        ChangeProfile(() => _themes.ApplyAccent(color.ToString()));
        CustomAccentStatus = Loc.T("Цвет применён.");
    }

    /// <summary>
    /// Both visibility properties depend on SelectedBackground and are refreshed before the mode id
    /// is saved.
    /// </summary>
    partial void OnSelectedBackgroundChanged(int value)
    {
        OnPropertyChanged(nameof(IsBackgroundImageVisible));
        OnPropertyChanged(nameof(IsBackgroundDimVisible));
        Change(settings => settings with { BackgroundMode = Pick(AppearanceState.BackgroundModes, value) });
    }

    partial void OnBackgroundDimChanged(int value) => Change(settings => settings with { BackgroundDim = value });

    /// <summary>
    /// An out-of-range index saves nothing, so a bad selection cannot write an unlisted scale.
    /// </summary>
    partial void OnSelectedUiScaleChanged(int value)
    {
        if (value >= 0 && value < UiScaleValues.Length)
        {
            Change(settings => settings with { UiScale = UiScaleValues[value] });
        }
    }

    /// <summary>
    /// Density, corner and heading font all lead to one ApplyLayout call, which reads the current
    /// index of all three.
    /// </summary>
    partial void OnSelectedDensityChanged(int value) => ApplyLayout();

    partial void OnSelectedCornerChanged(int value) => ApplyLayout();

    partial void OnSelectedHeadingFontChanged(int value) => ApplyLayout();

    partial void OnSelectedNavStyleChanged(int value) => ChangeProfile(() => _themes.ApplyNav(Pick(AppearanceProfile.NavStyles, value)));

    /// <summary>
    /// All three sound controls lead to ApplySound, which sends the full sound state at once.
    /// </summary>
    partial void OnIsSoundsEnabledChanged(bool value) => ApplySound();

    partial void OnSelectedSoundVolumeChanged(int value) => ApplySound();

    partial void OnIsSoundsQuietInGameChanged(bool value) => ApplySound();

    /// <summary>
    /// Both accent properties read HasCustomTheme, so both are refreshed.
    /// </summary>
    partial void OnHasCustomThemeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAccentSelectable));
        OnPropertyChanged(nameof(IsCustomAccentVisible));
    }

    partial void OnFriendPresenceEnabledChanged(bool value) => Change(settings => settings with { EnableFriendPresence = value });

    partial void OnShareServerWithFriendsChanged(bool value) => Change(settings => settings with { ShareServerWithFriends = value });

    partial void OnWindowWidthChanged(int value) => Change(settings => settings with { GameWindowWidth = value });

    partial void OnWindowHeightChanged(int value) => Change(settings => settings with { GameWindowHeight = value });

    partial void OnFullscreenChanged(bool value) => Change(settings => settings with { Fullscreen = value });

    partial void OnMinMemoryMbChanged(int value) => Change(settings => settings with { MinMemoryMb = value });

    partial void OnMaxMemoryMbChanged(int value) => Change(settings => settings with { MaxMemoryMb = value });

    partial void OnJavaPolicyIndexChanged(int value) => Change(settings => settings with { JavaSelectionPolicy = Pick(JavaPolicyIds, value) });

    partial void OnAutoDownloadJavaChanged(bool value) => Change(settings => settings with { AutoDownloadJava = value });

    partial void OnJavaProviderIndexChanged(int value) => Change(settings => settings with { PreferredJavaProvider = Pick(JavaProviderIds, value) });

    partial void OnJavaPackageTypeIndexChanged(int value) => Change(settings => settings with { PreferredJavaPackageType = Pick(JavaPackageTypeIds, value) });

    /// <summary>
    /// Text settings are saved trimmed, while the text box keeps what was typed.
    /// </summary>
    partial void OnJavaPathChanged(string value) => Change(settings => settings with { JavaPath = value.Trim() });

    /// <summary>
    /// Empty or whitespace input is ignored, so clearing the text box keeps the stored key; removal
    /// goes through ClearSecret.
    /// </summary>
    partial void OnCurseForgeKeyInputChanged(string value) => ChangeSecret(value, settings => settings with { CurseForgeApiKey = value.Trim() });

    partial void OnModrinthTokenInputChanged(string value) => ChangeSecret(value, settings => settings with { ModrinthApiToken = value.Trim() });

    partial void OnTechnicKeyInputChanged(string value) => ChangeSecret(value, settings => settings with { TechnicApiKey = value.Trim() });

    partial void OnPasteApiTokenChanged(string value) => ChangeSecret(value, settings => settings with { PasteApiToken = value.Trim() });

    partial void OnHasCurseForgeKeyChanged(bool value) => OnPropertyChanged(nameof(CurseForgeKeyPlaceholder));

    partial void OnHasModrinthTokenChanged(bool value) => OnPropertyChanged(nameof(ModrinthTokenPlaceholder));

    partial void OnHasTechnicKeyChanged(bool value) => OnPropertyChanged(nameof(TechnicKeyPlaceholder));

    partial void OnHasPasteApiTokenChanged(bool value) => OnPropertyChanged(nameof(PasteTokenPlaceholder));

    partial void OnShowCurseForgeNoticeChanged(bool value) => Change(settings => settings with { ShowCurseForgeNotice = value });

    partial void OnResourceMirrorUrlChanged(string value) => Change(settings => settings with { ResourceMirrorBaseUrl = value.Trim() });

    partial void OnUseMirrorForVersionListChanged(bool value) => Change(settings => settings with { AllowCommunityMirrors = value });

    partial void OnLegacyFmlMirrorUrlChanged(string value) => Change(settings => settings with { LegacyFmlLibraryBaseUrl = value.Trim() });

    partial void OnStorageLimitGbChanged(int value) => Change(settings => settings with { InstancesStorageLimitGb = value });

    partial void OnInstanceCountLimitChanged(int value) => Change(settings => settings with { MaxInstanceCount = value });

    partial void OnDeletePolicyIndexChanged(int value) => Change(settings => settings with { InstanceDeletePolicy = Pick(DeletePolicyIds, value) });

    partial void OnClientModsModeIndexChanged(int value) => Change(settings => settings with { ClientModsMode = Pick(ClientModsModeIds, value) });

    /// <summary>
    /// An out-of-range index saves nothing.
    /// </summary>
    partial void OnCacheLimitIndexChanged(int value)
    {
        if (value >= 0 && value < CacheLimitValues.Length)
        {
            Change(settings => settings with { ImageCacheLimitMb = CacheLimitValues[value] });
        }
    }

    /// <summary>
    /// A channel switch drops the previous check result, which belonged to the other channel. This
    /// is skipped while loading, so ActivateAsync does not clear a result.
    /// </summary>
    partial void OnUseBetaChannelChanged(bool value)
    {
        Change(settings => settings with { UpdateChannel = value ? "beta" : "stable" });
        if (!_loading)
        {
            _update = null;
            IsUpdateReady = false;
            UpdateStatus = null;
            ApplyUpdateDetails();
        }
    }

    /// <summary>
    /// Maps the index back to an enum value by its position in Enum.GetValues, the same order
    /// PasteServices uses.
    /// </summary>
    partial void OnSelectedPasteServiceIndexChanged(int value)
    {
        var services = Enum.GetValues<LauncherPasteService>();
        if (value >= 0 && value < services.Length)
        {
            Change(settings => settings with { PasteService = services[value] });
        }
    }

    partial void OnCustomJvmArgumentsChanged(string value) => Change(settings => settings with { CustomJvmArguments = value.Trim() });

    partial void OnPreLaunchCommandChanged(string value) => Change(settings => settings with { PreLaunchCommand = value.Trim() });

    partial void OnWrapperCommandChanged(string value) => Change(settings => settings with { WrapperCommand = value.Trim() });

    partial void OnPostExitCommandChanged(string value) => Change(settings => settings with { PostExitCommand = value.Trim() });

    /// <summary>
    /// Clears the matching input under _loading so its hook does not run, then saves an empty
    /// value. An unknown property name returns before anything is saved, so the switch expression's
    /// default branch only ever sees the paste token.
    /// </summary>
    [RelayCommand]
    private void ClearSecret(string? property)
    {
        _loading = true;
        try
        {
            switch (property)
            {
                case nameof(LauncherSettings.CurseForgeApiKey):
                    CurseForgeKeyInput = string.Empty;
                    break;
                case nameof(LauncherSettings.ModrinthApiToken):
                    ModrinthTokenInput = string.Empty;
                    break;
                case nameof(LauncherSettings.TechnicApiKey):
                    TechnicKeyInput = string.Empty;
                    break;
                case nameof(LauncherSettings.PasteApiToken):
                    PasteApiToken = string.Empty;
                    break;
                default:
                    return;
            }
        }
        finally
        {
            _loading = false;
        }

        Change(settings => property switch
        {
            nameof(LauncherSettings.CurseForgeApiKey) => settings with { CurseForgeApiKey = string.Empty },
            nameof(LauncherSettings.ModrinthApiToken) => settings with { ModrinthApiToken = string.Empty },
            nameof(LauncherSettings.TechnicApiKey) => settings with { TechnicApiKey = string.Empty },
            _ => settings with { PasteApiToken = string.Empty }
        });
    }

    [RelayCommand]
    private async Task ChooseBackgroundImageAsync(CancellationToken cancellationToken)
    {
        // Without a classic desktop main window there is no storage provider, and the command does
        // nothing.
        if (TopWindow?.StorageProvider is not { } storage)
        {
            return;
        }

        var file = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Картинка фона"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Картинки PNG и JPEG")) { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
        })).FirstOrDefault();
        if (file?.TryGetLocalPath() is not { } source)
        {
            return;
        }

        try
        {
            // The file is read once under the size cap, and those same checked bytes are the ones
            // copied.
            var data = ImageSafety.ReadFile(source, MaxBackgroundBytes);
            var header = ImageSafety.Check(data, ImageSafety.PlayerPictures);
            // Copies live in an "appearance" folder under the data root; the deletion check
            // further down relies on that folder.
            var folder = Path.Combine(_paths.Root, "appearance");
            Directory.CreateDirectory(folder);
            // Новое имя у каждой картинки: фон перечитывает файл, только когда меняется путь.
            var copy = Path.Combine(folder, $"background-{Guid.NewGuid():N}{(header.Kind == ImageKind.Png ? ".png" : ".jpg")}");
            await File.WriteAllBytesAsync(copy, data, cancellationToken);
            // Captured before Change replaces the path, so the old copy can be found afterwards.
            var previous = _settings?.BackgroundImagePath;
            // Saves the new path and switches the mode to "image" in the same record.
            Change(settings => settings with { BackgroundImagePath = copy, BackgroundMode = "image" });
            BackgroundImageName = Path.GetFileName(source);
            // The mode is already saved, so the index is set under _loading; this refreshes
            // visibility without a second save.
            _loading = true;
            SelectedBackground = IndexOf(AppearanceState.BackgroundModes, "image");
            _loading = false;
            // The old file is deleted only if it sits in the appearance folder and still exists,
            // and only after pending saves finish, so no saved setting still points to it.
            if (!string.IsNullOrEmpty(previous) && string.Equals(Path.GetDirectoryName(previous), folder, StringComparison.OrdinalIgnoreCase) && File.Exists(previous))
            {
                await _saving;
                File.Delete(previous);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Image check messages are shown as they are; I/O and access errors get a storage
            // description.
            ErrorMessage = exception is InvalidDataException
                ? exception.Message
                : StorageFailure.Describe(exception, Loc.T("картинка фона"));
        }
    }

    [RelayCommand]
    private void TestSound() => _sound.Test(SoundVolume);

    [RelayCommand]
    private async Task ImportThemeAsync(CancellationToken cancellationToken)
    {
        if (TopWindow?.StorageProvider is not { } storage)
        {
            return;
        }

        var file = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Импорт темы"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Файл темы")) { Patterns = ["*.json"] }]
        })).FirstOrDefault();
        if (file?.TryGetLocalPath() is not { } path)
        {
            return;
        }

        try
        {
            // Checks the size before reading, so large files are rejected without loading them
            // into memory.
            if (new FileInfo(path).Length > AppearanceProfileStore.MaxFileBytes)
            {
                CustomThemeStatus = Loc.T("Файл темы больше 64 КБ.");
                return;
            }

            // Parsed over the base palette; a null Theme means the file was rejected, with its
            // error or a generic message.
            var result = ThemeFiles.Parse(await File.ReadAllBytesAsync(path, cancellationToken), ThemeService.BasePalette);
            if (result.Theme is not { } theme)
            {
                CustomThemeStatus = result.Error ?? Loc.T("Файл не похож на тему лаунчера.");
                return;
            }

            // Saves the theme file, applies it, persists the profile, then reads the profile back
            // into the controls.
            await _themes.SaveCustomThemeAsync(theme, cancellationToken);
            _themes.ApplyCustomTheme(theme);
            await _themes.SaveProfileAsync(cancellationToken);
            ApplyProfile();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            CustomThemeStatus = exception is InvalidDataException
                ? exception.Message
                : StorageFailure.Describe(exception, Loc.T("тема"));
        }
    }

    [RelayCommand]
    private async Task ExportThemeAsync(CancellationToken cancellationToken)
    {
        if (TopWindow?.StorageProvider is not { } storage)
        {
            return;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Экспорт оформления"),
            SuggestedFileName = "synenix-theme.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType(Loc.T("Файл темы")) { Patterns = ["*.json"] }]
        });
        if (file is null)
        {
            return;
        }

        try
        {
            // Exports under the custom theme's name, or a default name when none is active.
            var theme = _themes.ExportCurrent(_themes.CustomTheme?.Name ?? Loc.T("Моё оформление"));
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(ThemeFiles.Export(theme).AsMemory(), cancellationToken);
            CustomThemeStatus = Loc.F("Оформление сохранено в {0}.", file.Name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            CustomThemeStatus = StorageFailure.Describe(exception, Loc.T("тема"));
        }
    }

    [RelayCommand]
    private async Task RemoveCustomThemeAsync(CancellationToken cancellationToken)
    {
        if (_themes.CustomTheme is not { } custom)
        {
            return;
        }

        // Switches the profile to the built-in theme that the custom theme was based on, then
        // saves and shows it.
        _themes.ApplyProfile(_themes.Profile with { Theme = BuiltinThemes.Find(custom.Base).Id });
        await _themes.SaveProfileAsync(cancellationToken);
        ApplyProfile();
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync(CancellationToken cancellationToken)
    {
        // Resets the state first, so a previous "ready" does not stay on during a new check.
        IsUpdateBusy = true;
        IsUpdateReady = false;
        UpdateProgress = 0;
        UpdateStatus = Loc.T("Проверяем обновления…");
        try
        {
            // Waits for pending saves, so a channel just switched is on disk before the check.
            await _saving;
            _update = await _updates.CheckAsync(cancellationToken);
            // Ready only when an update exists, the check had no error and this install can update
            // itself.
            IsUpdateReady = _update is { UpdateAvailable: true, CheckError: null } && _updates.CanUpdate;
            // Order matters: null (updates off) first, then a check error, then availability, with
            // the self-update limit tested before the plain message.
            UpdateStatus = _update switch
            {
                null => Loc.T("Обновления лаунчера выключены."),
                { CheckError: { } error } => error,
                { UpdateAvailable: true } when !_updates.CanUpdate => Loc.F("Доступна версия {0}. Обновление доступно только в установленной версии лаунчера.", _update.LatestVersion),
                { UpdateAvailable: true } => Loc.F("Доступна версия {0}.", _update.LatestVersion),
                _ => Loc.T("У вас последняя версия.")
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or System.Text.Json.JsonException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException counts as a failure only when the caller did not cancel, for
            // example a request timeout; a user's cancellation propagates.
            _update = null;
            UpdateStatus = Loc.T("Не удалось проверить обновления. ") + UserFacingError.Describe(exception);
        }
        finally
        {
            IsUpdateBusy = false;
            // Refreshes the detail rows in every case, so failed or cleared checks drop the
            // new-version rows.
            ApplyUpdateDetails();
        }
    }

    [RelayCommand]
    private async Task InstallUpdateAsync(CancellationToken cancellationToken)
    {
        if (_update is not { } update)
        {
            return;
        }

        IsUpdateBusy = true;
        UpdateStatus = Loc.F("Скачиваем версию {0}…", update.LatestVersion);
        try
        {
            // Progress arrives as a fraction and is shown as a percent: 0.42 becomes 42.
            var result = await _updates.DownloadAndStartApplyAsync(update, new Progress<double>(value => UpdateProgress = value * 100), cancellationToken);
            UpdateStatus = result.Message;
            // Exits only when applying actually started and the app runs under a classic desktop
            // lifetime.
            if (result.Started && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Программа обновления ждёт выхода лаунчера и запускает новую версию.
                desktop.Shutdown();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            UpdateStatus = Loc.T("Обновление не установлено. ") + UserFacingError.Describe(exception);
        }
        finally
        {
            IsUpdateBusy = false;
        }
    }

    [RelayCommand]
    private async Task WriteSupportAsync()
    {
        // Uses a mailto link; the fallback text appears only when the launcher reports failure.
        // With no window or an invalid address, nothing happens.
        if (TopWindow is { } window && Uri.TryCreate("mailto:" + SupportEmail, UriKind.Absolute, out var address)
            && !await window.Launcher.LaunchUriAsync(address))
        {
            SupportStatusText = Loc.F("Почтовая программа не открылась. Напишите на {0}.", SupportEmail);
        }
    }

    [RelayCommand]
    private void SaveSupportReport()
    {
        // First step of a two-step flow: show the consent panel, and create the report only in
        // ConfirmSupportReportAsync.
        SupportStatusText = null;
        IsSupportConsentVisible = true;
    }

    [RelayCommand]
    private void CancelSupportReport() => IsSupportConsentVisible = false;

    [RelayCommand]
    private async Task ConfirmSupportReportAsync(CancellationToken cancellationToken)
    {
        IsSupportConsentVisible = false;
        SupportStatusText = Loc.T("Собираем отчёт…");
        try
        {
            var path = await _support.CreateAsync(cancellationToken);
            SupportStatusText = Loc.F("Отчёт сохранён: {0}", path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SupportStatusText = StorageFailure.Describe(exception, Loc.T("отчёт для поддержки"));
        }
    }

    /// <summary>
    /// The main window of a classic desktop lifetime, or null on other lifetimes or before a window
    /// exists.
    /// </summary>
    private static Avalonia.Controls.TopLevel? TopWindow =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window } ? window : null;

    /// <summary>
    /// A selection of -1, set by ApplyProfile when the profile volume is not listed, falls back to
    /// the profile's own volume.
    /// </summary>
    private int SoundVolume => SelectedSoundVolume >= 0 && SelectedSoundVolume < SoundVolumeValues.Length
        ? SoundVolumeValues[SelectedSoundVolume]
        : _themes.Profile.SoundVolume;

    /// <summary>
    /// Matches ignoring case, against the trimmed id. Null or unknown ids return 0. Example: "
    /// NEWEST" in JavaPolicyIds gives 1 and "other" gives 0.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> ids, string? id)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            if (string.Equals(ids[i], id?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Clamps the index into range: -1 gives the first id, and 7 on a three-item list gives the
    /// last.
    /// </summary>
    private static string Pick(IReadOnlyList<string> ids, int index) => ids[Math.Clamp(index, 0, ids.Count - 1)];

    private static string SecretPlaceholder(bool stored) => stored ? Loc.T("Сохранён — введите новый, чтобы заменить") : Loc.T("Не задан");

    /// <summary>Записывает изменение; записи идут по очереди, последняя несёт все изменения.</summary>
    private void Change(Func<LauncherSettings, LauncherSettings> change)
    {
        // Edits made while loading or before activation are dropped.
        if (_loading || _settings is null)
        {
            return;
        }

        // The record is replaced before the save is queued, so the next edit builds on this one.
        _settings = change(_settings);
        // Each save waits for the previous one, so writes keep their order and the last one holds
        // every edit.
        _saving = SaveAsync(_saving, _settings);
    }

    private async Task SaveAsync(Task previous, LauncherSettings settings)
    {
        await previous;
        try
        {
            await _settingsService.SaveAsync(settings, CancellationToken.None);
            // Only after a successful write is the appearance updated and the stored-secret flags
            // refreshed.
            _appearance.Apply(settings);
            ApplySecrets(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A storage failure is reported, and the save chain goes on with the next edit.
            ErrorMessage = StorageFailure.Describe(exception, Loc.T("настройки"));
        }
    }

    private void ChangeSecret(string value, Func<LauncherSettings, LauncherSettings> change)
    {
        // Whitespace input is never saved, so an empty box keeps the stored secret.
        if (!string.IsNullOrWhiteSpace(value))
        {
            Change(change);
        }
    }

    private void ApplySecrets(LauncherSettings settings)
    {
        // Each flag is true when the record holds a non-empty value; the flags drive the
        // placeholders.
        HasCurseForgeKey = !string.IsNullOrEmpty(settings.CurseForgeApiKey);
        HasModrinthToken = !string.IsNullOrEmpty(settings.ModrinthApiToken);
        HasTechnicKey = !string.IsNullOrEmpty(settings.TechnicApiKey);
        HasPasteApiToken = !string.IsNullOrEmpty(settings.PasteApiToken);
    }

    /// <summary>Изменение профиля внешнего вида применяется сразу и записывается в профиль.</summary>
    private void ChangeProfile(Action apply)
    {
        // Skips while ApplyProfile or ActivateAsync is filling the controls, so showing the
        // profile never writes it back.
        if (_loading)
        {
            return;
        }

        apply();
        // The profile save is started and not awaited; failures are not reported here.
        _ = _themes.SaveProfileAsync(CancellationToken.None);
        // Reads the profile back, so the controls show what the theme service actually applied.
        ApplyProfile();
    }

    /// <summary>
    /// Sends density, corners and heading font together, each id chosen from its list with Pick.
    /// </summary>
    private void ApplyLayout() => ChangeProfile(() => _themes.ApplyLayout(
        Pick(AppearanceProfile.Densities, SelectedDensity),
        Pick(AppearanceProfile.Radii, SelectedCorner),
        Pick(AppearanceProfile.HeadingFonts, SelectedHeadingFont)));

    private void ApplySound() => ChangeProfile(() => _themes.SetSound(IsSoundsEnabled, SoundVolume, IsSoundsQuietInGame));

    /// <summary>Показывает профиль внешнего вида, не записывая его обратно.</summary>
    private void ApplyProfile()
    {
        // Keeps the caller's flag and restores it afterwards, so a call from ActivateAsync still
        // leaves loading on.
        var loading = _loading;
        _loading = true;
        try
        {
            var profile = _themes.Profile;
            var custom = _themes.CustomTheme;
            HasCustomTheme = custom is not null;
            CustomThemeStatus = custom is null ? null : Loc.F("Своя тема: {0}", custom.Name);
            // A custom theme clears the selection with -1; a profile theme not in the list also
            // gives -1.
            SelectedTheme = custom is null ? BuiltinThemes.All.ToList().FindIndex(theme => theme.Id == profile.Theme) : -1;
            var accent = ThemeService.Accents.ToList().IndexOf(profile.Accent);
            // An accent not among the presets selects the last entry, "custom color", and puts its
            // value in the text box.
            SelectedAccent = accent >= 0 ? accent : Accents.Count - 1;
            CustomAccentText = accent >= 0 ? string.Empty : profile.Accent;
            SelectedDensity = IndexOf(AppearanceProfile.Densities, profile.Density);
            SelectedCorner = IndexOf(AppearanceProfile.Radii, profile.Radius);
            SelectedHeadingFont = IndexOf(AppearanceProfile.HeadingFonts, profile.HeadingFont);
            SelectedNavStyle = IndexOf(AppearanceProfile.NavStyles, profile.Nav);
            IsSoundsEnabled = profile.SoundEnabled;
            // Array.IndexOf gives -1 when the profile volume is not one of the listed values;
            // SoundVolume then uses the profile value.
            SelectedSoundVolume = Array.IndexOf(SoundVolumeValues, profile.SoundVolume);
            IsSoundsQuietInGame = profile.SoundQuietInGame;
            OnPropertyChanged(nameof(IsAccentSelectable));
            OnPropertyChanged(nameof(IsCustomAccentVisible));
        }
        finally
        {
            _loading = loading;
        }
    }

    private void ApplyUpdateDetails()
    {
        // Rows are the read-only update settings, plus version, date and notes when an update is
        // available.
        var rows = new List<SettingValueRow>();
        if (_settings is not null)
        {
            rows.AddRange(SettingsCatalog.ReadOnlyValues(_settings, SettingsCategory.Updates));
        }

        if (_update is { UpdateAvailable: true } update)
        {
            rows.Add(new SettingValueRow(Loc.T("Новая версия"), update.LatestVersion));
            // The publish date is shown in local time as a short date in the current culture.
            rows.Add(new SettingValueRow(Loc.T("Опубликована"), update.PublishedAtUtc.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)));
            if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
            {
                rows.Add(new SettingValueRow(Loc.T("Что нового"), update.ReleaseNotes));
            }
        }

        UpdateDetails = rows;
    }

    private async Task RemoveClientPackageModAsync(ClientPackageModViewModel mod)
    {
        // Removes the entry from the package first, then from the visible list.
        await _buildMods.RemoveFromPackageAsync(mod.Entry, CancellationToken.None);
        ClientPackageMods.Remove(mod);
        OnPropertyChanged(nameof(HasClientPackageMods));
    }

    private string DescribeStorage(LauncherSettings settings)
    {
        // Uses the configured instances folder, or the default when it is blank.
        var folder = string.IsNullOrWhiteSpace(settings.InstancesDirectory) ? _paths.InstancesDirectory : settings.InstancesDirectory;
        var directory = new DirectoryInfo(folder);
        if (!directory.Exists)
        {
            return Loc.T("Сборок на диске пока нет.");
        }

        long bytes = 0;
        // Skips reparse points, so links are not followed and their targets are not counted, and
        // ignores folders it cannot access.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in directory.EnumerateFiles("*", options))
        {
            bytes += file.Length;
        }

        // Example: 5,905,580,032 bytes gives 5.5 GB.
        var gigabytes = bytes / 1024d / 1024d / 1024d;
        // A limit of 0 or less is shown as no limit.
        return settings.InstancesStorageLimitGb > 0
            ? Loc.F("Сборки занимают {0:0.#} ГБ из {1} ГБ.", gigabytes, settings.InstancesStorageLimitGb)
            : Loc.F("Сборки занимают {0:0.#} ГБ.", gigabytes);
    }
}

/// <summary>Мод из пакета клиентских модов на странице «Загрузки и хранилище».</summary>
public sealed partial class ClientPackageModViewModel(ModGroupEntry entry, Func<ClientPackageModViewModel, Task> remove) : ObservableObject
{
    /// <summary>
    /// The package entry that RemoveClientPackageModAsync passes back to the mods service.
    /// </summary>
    public ModGroupEntry Entry { get; } = entry;

    public string Name => Entry.Name;

    /// <summary>
    /// Calls the owner's callback, which removes the mod from the package and then from the page's
    /// list.
    /// </summary>
    [RelayCommand]
    private Task RemoveAsync() => remove(this);
}
