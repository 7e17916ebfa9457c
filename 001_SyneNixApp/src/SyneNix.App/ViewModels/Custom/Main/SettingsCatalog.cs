/*
 * Holds one table that maps LauncherSettings property names to a category, a presentation kind, an
 * effect timing and a display label, and builds settings-screen text from it. ReadOnlyValues and
 * ChangedAfterSignIn each filter that table and fetch live values through Read, which looks
 * properties up by name with reflection. Format turns a fetched value into a localized display
 * string, and EffectText turns an entry's effect into an explanatory note. UnusedLabels is built
 * from the table once, when the type is initialized. Because static initializers run in textual
 * order, All must stay declared above UnusedLabels.
 */
using System.Globalization;
using System.Reflection;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Settings;

namespace SyneNix.App.ViewModels.Custom.Main;
/// <summary>
/// Holds no per-call state. Its only stored data are the two lists built when the type initializes;
/// every query builds a new array from them.
/// </summary>
public static class SettingsCatalog {
  /// <summary>
  /// Each of these notes is expression-bodied, so Loc.T runs again on every read. Labels in All, by
  /// contrast, are passed through Loc.T only once, at type initialization.
  /// </summary>
  public static string ImmediateText => Loc.T("Видно сразу; сохраняется кнопкой «Сохранить».");
  /// <summary>
  /// Shown for entries whose value is read when the game is started, such as JavaPath, MinMemoryMb
  /// and CustomJvmArguments.
  /// </summary>
  public static string NextGameLaunchText => Loc.T("Действует со следующего запуска игры.");
  /// <summary>
  /// The most common effect in All. It covers the service URLs, the mirrors, the storage limits and
  /// the API keys.
  /// </summary>
  public static string NextOperationText => Loc.T("Действует со следующей загрузки или запроса.");
  /// <summary>
  /// Among editable entries, only EnableFriendPresence uses this effect. FtPresenceWsUrl also uses
  /// it but is read-only, so ChangedAfterSignIn never reports it.
  /// </summary>
  public static string AfterSignInText => Loc.T("Действует после следующего входа в аккаунт или перезапуска лаунчера.");
  /// <summary>
  /// Language and CatalogPageSize are the editable entries with this effect, and ChangedAfterSignIn
  /// reports them together with the sign-in ones.
  /// </summary>
  public static string AfterRestartText => Loc.T("Действует после перезапуска лаунчера.");
  /// <summary>
  /// SettingEffect.None, and any value not listed, falls through to the default arm and gives an
  /// empty string rather than null. SupportEmail and every Internal entry therefore get no note,
  /// and a caller can hide the note by testing for empty.
  /// </summary>
  public static string EffectText(SettingEffect effect) => effect switch {
    SettingEffect.Immediate => ImmediateText, SettingEffect.NextGameLaunch => NextGameLaunchText,
    SettingEffect.NextOperation => NextOperationText, SettingEffect.AfterSignIn => AfterSignInText,
    SettingEffect.AfterRestart => AfterRestartText, _ => string.Empty };
  /// <summary>
  /// Keeps only entries that are both in the requested category and marked ReadOnly, in the order
  /// they appear in All. Each value is fetched by Read and rendered by Format. For Updates the
  /// result is a single row, EnableSelfUpdate, because UpdateChannel is Editable and
  /// LauncherUpdaterPath is Internal. For GameJava or Appearance, which have no ReadOnly entries,
  /// the result is an empty array. Secret entries never appear here.
  /// </summary>
  public static IReadOnlyList<SettingValueRow> ReadOnlyValues(LauncherSettings settings, SettingsCategory category)
    => All.Where(item => item.Category == category && item.Presentation == SettingPresentation.ReadOnly)
      .Select(item => new SettingValueRow(item.Label, Format(item.Property, Read(settings, item.Property)))).ToArray();
  /// <summary>
  /// The `is … or …` pattern binds before `&amp;&amp;`, so the test reads: effect is AfterSignIn or
  /// AfterRestart, and the entry is Editable, and the value changed. Only EnableFriendPresence,
  /// Language and CatalogPageSize can qualify. Static object.Equals treats two nulls as equal and
  /// otherwise uses the first boxed value's Equals. For example, if only CatalogPageSize differs
  /// between before and after, the result is just its label.
  /// </summary>
  public static IReadOnlyList<string> ChangedAfterSignIn(LauncherSettings before, LauncherSettings after)
    => All.Where(item => item.Effect is SettingEffect.AfterSignIn or SettingEffect.AfterRestart
      && item.Presentation == SettingPresentation.Editable
      && !Equals(Read(before, item.Property), Read(after, item.Property))).Select(item => item.Label).ToArray();
  /// <summary>
  /// Looks up a public instance property by the given name on every call, with no caching. If no
  /// such property exists, GetProperty yields null and the null-conditional returns null. Format
  /// then shows that as not set, and ChangedAfterSignIn sees null on both sides, so the entry never
  /// counts as changed. Value-type results come back boxed.
  /// </summary>
  internal static object? Read(LauncherSettings settings, string property) => typeof(LauncherSettings).GetProperty(property,
    BindingFlags.Instance | BindingFlags.Public)?.GetValue(settings);
  /// <summary>
  /// The arms are tried in order, so their sequence matters. Bools become on or off. Blank strings
  /// become not set before the Language arm is reached, so an empty language code shows as not set.
  /// For Language, any code starting with "ru" in any letter case, such as "RU-ru", shows as
  /// Русский, while other codes are shown as stored. Everything else goes through Convert.ToString
  /// with the invariant culture, so a double 1.5 always renders as "1.5" and an enum renders as its
  /// member name. The property argument is used only for the Language arm.
  /// </summary>
  static string Format(string property, object? value) => value switch {
    bool enabled => enabled ? Loc.T("Включено") : Loc.T("Выключено"),
    string text when string.IsNullOrWhiteSpace(text) => Loc.T("Не задано"),
    string text when property == nameof(LauncherSettings.Language) => text.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Loc.T("Русский") : text,
    null => Loc.T("Не задано"), _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty };

  /// <summary>
  /// The order of declaration is the order in which rows and labels come out of ReadOnlyValues,
  /// ChangedAfterSignIn and UnusedLabels. Using nameof ties each entry to a real LauncherSettings
  /// member at compile time, so a rename there breaks the build instead of making Read return null.
  /// Labels written as plain literals, such as the API names, skip Loc.T and are shown as written.
  /// None of the queries in this class picks up Secret entries.
  /// </summary>
  public static IReadOnlyList<SettingDescriptor> All { get; } = [
    new SettingDescriptor(nameof(LauncherSettings.FtApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "FT Auth API"),
    new SettingDescriptor(nameof(LauncherSettings.SyneNixApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "FT Launcher API"),
    new SettingDescriptor(nameof(LauncherSettings.FtContentApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "FT Content API"),
    new SettingDescriptor(nameof(LauncherSettings.FtPresenceWsUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.AfterSignIn, Loc.T("Сервер статусов друзей")),
    new SettingDescriptor(nameof(LauncherSettings.EnableFriendPresence), SettingsCategory.Account, SettingPresentation.Editable, SettingEffect.AfterSignIn, Loc.T("Статусы друзей в реальном времени")),
    new SettingDescriptor(nameof(LauncherSettings.ShareServerWithFriends), SettingsCategory.Account, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Показывать друзьям сервер")),
    new SettingDescriptor(nameof(LauncherSettings.RegistrationUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Страница регистрации")),
    new SettingDescriptor(nameof(LauncherSettings.AccountPortalUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Портал аккаунта")),
    new SettingDescriptor(nameof(LauncherSettings.SupportEmail), SettingsCategory.PrivacyDiagnostics, SettingPresentation.ReadOnly, SettingEffect.None, Loc.T("Почта поддержки")),
    new SettingDescriptor(nameof(LauncherSettings.DraslBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextGameLaunch, Loc.T("Сервер авторизации игры")),
    new SettingDescriptor(nameof(LauncherSettings.AddDraslJvmArguments), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Аргументы авторизации для JVM")),
    new SettingDescriptor(nameof(LauncherSettings.DraslAuthlibInjectorPath), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, "Legacy authentication agent path"),
    new SettingDescriptor(nameof(LauncherSettings.DraslServerId), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Идентификатор сервера авторизации")),
    new SettingDescriptor(nameof(LauncherSettings.GameRootDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.Internal, SettingEffect.None, Loc.T("Папка игры")),
    new SettingDescriptor(nameof(LauncherSettings.DownloadsDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.Internal, SettingEffect.None, Loc.T("Папка загрузок")),
    new SettingDescriptor(nameof(LauncherSettings.LogsDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.Internal, SettingEffect.None, Loc.T("Папка журналов")),
    new SettingDescriptor(nameof(LauncherSettings.InstancesDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.Internal, SettingEffect.None, Loc.T("Папка сборок")),
    new SettingDescriptor(nameof(LauncherSettings.ServerRootDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Папка своих серверов")),
    new SettingDescriptor(nameof(LauncherSettings.JavaPath), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Свой путь к Java")),
    new SettingDescriptor(nameof(LauncherSettings.AutoDetectJava), SettingsCategory.GameJava, SettingPresentation.Internal, SettingEffect.None, Loc.T("Поиск установленной Java")),
    new SettingDescriptor(nameof(LauncherSettings.UseManagedJava), SettingsCategory.GameJava, SettingPresentation.Internal, SettingEffect.None, Loc.T("Java, скачанная лаунчером")),
    new SettingDescriptor(nameof(LauncherSettings.SettingsVersion), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Версия формата настроек")),
    new SettingDescriptor(nameof(LauncherSettings.AutoDownloadJava), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Скачивать нужную Java")),
    new SettingDescriptor(nameof(LauncherSettings.PreferredJavaProvider), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Источник Java")),
    new SettingDescriptor(nameof(LauncherSettings.PreferredJavaPackageType), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Тип пакета Java")),
    new SettingDescriptor(nameof(LauncherSettings.PreferredJavaArchitecture), SettingsCategory.GameJava, SettingPresentation.Internal, SettingEffect.None, Loc.T("Архитектура Java")),
    new SettingDescriptor(nameof(LauncherSettings.JavaInstallDirectory), SettingsCategory.DownloadsStorage, SettingPresentation.ReadOnly, SettingEffect.NextGameLaunch, Loc.T("Папка скачанной Java")),
    new SettingDescriptor(nameof(LauncherSettings.CustomJvmArguments), SettingsCategory.Advanced, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Аргументы JVM")),
    new SettingDescriptor(nameof(LauncherSettings.PreLaunchCommand), SettingsCategory.Advanced, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Команда перед запуском")),
    new SettingDescriptor(nameof(LauncherSettings.WrapperCommand), SettingsCategory.Advanced, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Обёртка запуска")),
    new SettingDescriptor(nameof(LauncherSettings.PostExitCommand), SettingsCategory.Advanced, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Команда после игры")),
    new SettingDescriptor(nameof(LauncherSettings.MaxDownloadThreads), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Одновременные загрузки")),
    new SettingDescriptor(nameof(LauncherSettings.MinMemoryMb), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Память: минимум")),
    new SettingDescriptor(nameof(LauncherSettings.MaxMemoryMb), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Память: максимум")),
    new SettingDescriptor(nameof(LauncherSettings.GameWindowWidth), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Ширина окна игры")),
    new SettingDescriptor(nameof(LauncherSettings.GameWindowHeight), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Высота окна игры")),
    new SettingDescriptor(nameof(LauncherSettings.Fullscreen), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Полноэкранный режим")),
    new SettingDescriptor(nameof(LauncherSettings.CloseLauncherOnGameExit), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Закрывать лаунчер после игры")),
    new SettingDescriptor(nameof(LauncherSettings.HideLauncherOnGameStart), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Прятать лаунчер во время игры")),
    new SettingDescriptor(nameof(LauncherSettings.ShowConsoleOnGameStart), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Консоль при запуске")),
    new SettingDescriptor(nameof(LauncherSettings.ShowConsoleOnCrash), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Консоль при сбое")),
    new SettingDescriptor(nameof(LauncherSettings.RememberGameCrashes), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Запоминать сбои игры")),
    new SettingDescriptor(nameof(LauncherSettings.HideConsoleWhenGameCloses), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Закрывать консоль после игры")),
    new SettingDescriptor(nameof(LauncherSettings.EnableMicrosoftAuth), SettingsCategory.Account, SettingPresentation.Internal, SettingEffect.None, Loc.T("Вход через Microsoft")),
    new SettingDescriptor(nameof(LauncherSettings.EnableExternalLauncherProfiles), SettingsCategory.Account, SettingPresentation.Internal, SettingEffect.None, Loc.T("Профили других лаунчеров")),
    new SettingDescriptor(nameof(LauncherSettings.EnableOfflineDevAccount), SettingsCategory.Account, SettingPresentation.Internal, SettingEffect.None, Loc.T("Офлайн-аккаунт разработчика")),
    new SettingDescriptor(nameof(LauncherSettings.StrictModIntegrity), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Строгая проверка модов")),
    new SettingDescriptor(nameof(LauncherSettings.SendModManifestToServer), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Список модов для сервера")),
    new SettingDescriptor(nameof(LauncherSettings.BlockUnknownMods), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Блокировка неизвестных модов")),
    new SettingDescriptor(nameof(LauncherSettings.EnableLauncherSelfCheck), SettingsCategory.Advanced, SettingPresentation.Internal, SettingEffect.None, Loc.T("Самопроверка лаунчера")),
    new SettingDescriptor(nameof(LauncherSettings.EnableCrashReports), SettingsCategory.PrivacyDiagnostics, SettingPresentation.Internal, SettingEffect.None, Loc.T("Отправка отчётов о сбоях")),
    new SettingDescriptor(nameof(LauncherSettings.EnableTelemetry), SettingsCategory.PrivacyDiagnostics, SettingPresentation.Internal, SettingEffect.None, Loc.T("Телеметрия")),
    new SettingDescriptor(nameof(LauncherSettings.Theme), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Тема")),
    new SettingDescriptor(nameof(LauncherSettings.AccentColor), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Акцентный цвет")),
    new SettingDescriptor(nameof(LauncherSettings.Language), SettingsCategory.General, SettingPresentation.Editable, SettingEffect.AfterRestart, Loc.T("Язык")),
    new SettingDescriptor(nameof(LauncherSettings.JavaSelectionPolicy), SettingsCategory.GameJava, SettingPresentation.Editable, SettingEffect.NextGameLaunch, Loc.T("Выбор версии Java")),
    new SettingDescriptor(nameof(LauncherSettings.UiScale), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Масштаб интерфейса")),
    new SettingDescriptor(nameof(LauncherSettings.EnableAnimations), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Анимации интерфейса")),
    new SettingDescriptor(nameof(LauncherSettings.HomeLayout), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Главный экран")),
    new SettingDescriptor(nameof(LauncherSettings.HomeSelectedInstanceId), SettingsCategory.Appearance, SettingPresentation.Internal, SettingEffect.None, Loc.T("Сборка главного экрана")),
    new SettingDescriptor(nameof(LauncherSettings.ModrinthApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "Modrinth API"),
    new SettingDescriptor(nameof(LauncherSettings.ModrinthApiToken), SettingsCategory.DownloadsStorage, SettingPresentation.Secret, SettingEffect.NextOperation, Loc.T("Токен Modrinth")),
    new SettingDescriptor(nameof(LauncherSettings.CurseForgeApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "CurseForge API"),
    new SettingDescriptor(nameof(LauncherSettings.TechnicApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "Technic API"),
    new SettingDescriptor(nameof(LauncherSettings.CurseForgeApiKey), SettingsCategory.DownloadsStorage, SettingPresentation.Secret, SettingEffect.NextOperation, Loc.T("Ключ CurseForge")),
    new SettingDescriptor(nameof(LauncherSettings.TechnicApiKey), SettingsCategory.DownloadsStorage, SettingPresentation.Secret, SettingEffect.NextOperation, Loc.T("Ключ Technic")),
    new SettingDescriptor(nameof(LauncherSettings.AllowCommunityMirrors), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Зеркало и для списка версий")),
    new SettingDescriptor(nameof(LauncherSettings.ResourceMirrorBaseUrl), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Зеркало ресурсов игры")),
    new SettingDescriptor(nameof(LauncherSettings.LegacyFmlLibraryBaseUrl), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Зеркало старых библиотек FML")),
    new SettingDescriptor(nameof(LauncherSettings.PasteService), SettingsCategory.PrivacyDiagnostics, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Сервис для логов")),
    new SettingDescriptor(nameof(LauncherSettings.PasteApiToken), SettingsCategory.PrivacyDiagnostics, SettingPresentation.Secret, SettingEffect.NextOperation, Loc.T("Токен сервиса логов")),
    new SettingDescriptor(nameof(LauncherSettings.UploadLogsOnlyAfterConfirmation), SettingsCategory.PrivacyDiagnostics, SettingPresentation.Internal, SettingEffect.None, Loc.T("Загрузка логов только после подтверждения")),
    new SettingDescriptor(nameof(LauncherSettings.EnableSelfUpdate), SettingsCategory.Updates, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Обновление лаунчера")),
    new SettingDescriptor(nameof(LauncherSettings.UpdateChannel), SettingsCategory.Updates, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Канал обновлений")),
    new SettingDescriptor(nameof(LauncherSettings.LauncherVersionManifestUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Манифест версий лаунчера")),
    new SettingDescriptor(nameof(LauncherSettings.LauncherUpdaterPath), SettingsCategory.Updates, SettingPresentation.Internal, SettingEffect.None, Loc.T("Программа обновления")),
    new SettingDescriptor(nameof(LauncherSettings.EnableFtTunnel), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "FT Tunnel"),
    new SettingDescriptor(nameof(LauncherSettings.FtTunnelApiBaseUrl), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, "FT Tunnel API"),
    new SettingDescriptor(nameof(LauncherSettings.TunnelAgentPath), SettingsCategory.Advanced, SettingPresentation.ReadOnly, SettingEffect.NextOperation, Loc.T("Агент FT Tunnel")),
    new SettingDescriptor(nameof(LauncherSettings.BackgroundMode), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Фон страниц")),
    new SettingDescriptor(nameof(LauncherSettings.BackgroundImagePath), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Своя картинка фона")),
    new SettingDescriptor(nameof(LauncherSettings.BackgroundDim), SettingsCategory.Appearance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Затемнение фона")),
    new SettingDescriptor(nameof(LauncherSettings.EnableServerEffects), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Эффекты популярных серверов")),
    new SettingDescriptor(nameof(LauncherSettings.PerformanceProfile), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Профиль производительности")),
    new SettingDescriptor(nameof(LauncherSettings.EnableSocialNotifications), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Уведомления о друзьях")),
    new SettingDescriptor(nameof(LauncherSettings.ImageQuality), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.Immediate, Loc.T("Картинки")),
    new SettingDescriptor(nameof(LauncherSettings.CatalogPageSize), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.AfterRestart, Loc.T("Карточек в каталогах за раз")),
    new SettingDescriptor(nameof(LauncherSettings.InstancesStorageLimitGb), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Лимит места под сборки")),
    new SettingDescriptor(nameof(LauncherSettings.MaxInstanceCount), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Лимит количества сборок")),
    new SettingDescriptor(nameof(LauncherSettings.InstanceDeletePolicy), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("При удалении сборки")),
    new SettingDescriptor(nameof(LauncherSettings.ClientModsMode), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Пакет клиентских модов")),
    new SettingDescriptor(nameof(LauncherSettings.ShowCurseForgeNotice), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Напоминать, что CurseForge не подключён")),
    new SettingDescriptor(nameof(LauncherSettings.CheckClientModsOnCreate), SettingsCategory.Performance, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Подбирать моды пакета при создании сборки")),
    new SettingDescriptor(nameof(LauncherSettings.ImageCacheLimitMb), SettingsCategory.DownloadsStorage, SettingPresentation.Editable, SettingEffect.NextOperation, Loc.T("Лимит кэша картинок"))
  ];
  /// <summary>
  /// Collects the labels of Internal entries, leaving out SettingsVersion and
  /// HomeSelectedInstanceId. The `is not (A or B)` pattern compares the name strings as constants.
  /// Of the 23 Internal entries in All, 21 labels remain, in declaration order. The list is
  /// evaluated once, after All is filled, so entries added to All later at runtime are not possible
  /// and edits to All's source change it only on the next build.
  /// </summary>
  public static IReadOnlyList<string> UnusedLabels { get; } = All.Where(item => item.Presentation == SettingPresentation.Internal
    && item.Property is not (nameof(LauncherSettings.SettingsVersion) or nameof(LauncherSettings.HomeSelectedInstanceId))).Select(item => item.Label).ToArray();
}
