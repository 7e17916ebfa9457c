namespace SyneNix.Core.Models.Settings;

/// <summary>
/// Адреса сервисов входа, обновлений лаунчера, каталога и поддержки.
/// </summary>
public static class CalbeTiaEndpoints
{
    /// <summary>Ядро единого входа и профилей.</summary>
    public const string AuthApi = "https://auth.game-launcher.example";

    /// <summary>Каталог, сборки, токены запуска и партнёрские ссылки.</summary>
    public const string LauncherApi = "https://api.game-launcher.example";

    /// <summary>Серверные партнёрские пакеты.</summary>
    public const string ContentApi = "https://content.game-launcher.example";

    public const string Drasl = "https://drasl.game-launcher.example";

    public const string AccountPortal = "https://game-launcher.example";
    public const string SupportEmail = "support@game-launcher.example";
    public const string LegacySupportEmail = "legacy-support@game-launcher.example";

    /// <summary>API обновлений лаунчера.</summary>
    public const string LauncherUpdates = "https://updates.game-launcher.example/launcher";

    /// <summary>Доверенный узел для обновлений лаунчера.</summary>
    public const string LauncherUpdatesHost = "updates.game-launcher.example";

    /// <summary>Устаревший адрес списка выпусков лаунчера.</summary>
    public const string LegacyLauncherReleases = "https://updates.game-launcher.example/updates/api/v1/launcher/releases?platform=win-x64";
}
