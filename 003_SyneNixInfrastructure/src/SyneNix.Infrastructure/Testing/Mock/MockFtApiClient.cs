/*
 * Imitates the remote account and catalog API with local data. Login succeeds for any non-blank
 * credentials and mints a session with random tokens. MFA and refresh both funnel back into
 * LoginAsync, so every successful path shares one session shape. Catalog, friend groups and mod
 * policy are rebuilt as fixed literals on each call, and logout and manifest submission do
 * nothing.
 */
using SyneNix.Core.Auth;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Friends;
using System.Threading.Tasks;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockFtApiClient : Services.External.CalbeTiaApi.IFtApiClient
{
    public Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken)
    {
        // The password is only checked for being non-blank, never compared, so any filled pair
        // logs in.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            return Task.FromResult(AuthResult.Failure("FT_AUTH_EMPTY_CREDENTIALS", Loc.T("Введите логин и пароль.")));
        // Each login gets a fresh user id, so two logins with the same name are different users.
        // The tokens are GUIDs in "N" format, which is 32 hex digits without hyphens, behind a
        // fixed prefix. The session expires twelve hours from now and carries the roles user and
        // tester.
        return Task.FromResult(AuthResult.Success(new UserSession(Guid.NewGuid(), login.Trim(), AuthProviderKind.CalbeTia, $"mock-ft-token-{Guid.NewGuid():N}", $"mock-refresh-{Guid.NewGuid():N}", DateTimeOffset.UtcNow.AddHours(12), new[] { "user", "tester" })));
    }

    /// <summary>
    /// The challenge token is ignored. Only the exact ordinal string "000000" passes, and a null
    /// code fails. On success it reuses LoginAsync with the hint, or "DemoPlayer" when no hint is
    /// given, so it gets the same session shape as a plain login.
    /// </summary>
    public Task<AuthResult> VerifyMfaAsync(string challengeToken, string code, string? loginHint, CancellationToken cancellationToken)
        => string.Equals(code, "000000", StringComparison.Ordinal)
            ? LoginAsync(loginHint ?? "DemoPlayer", "demo-password", cancellationToken)
            : Task.FromResult(AuthResult.Failure("FT_AUTH_MFA_INVALID", Loc.T("Неверный demo MFA-код.")));

    /// <summary>
    /// The refresh token is not read; every refresh just issues a brand-new session through
    /// LoginAsync.
    /// </summary>
    public Task<AuthResult> RefreshAsync(string refreshToken, string? loginHint, CancellationToken cancellationToken)
        => LoginAsync(loginHint ?? "DemoPlayer", "demo-password", cancellationToken);

    public Task<bool> LogoutAsync(string accessToken, CancellationToken cancellationToken) => Task.FromResult(true);

    /// <summary>
    /// Returns two groups, with three and two items, and runs each visible text through Loc.T so
    /// the text follows the current localization.
    /// </summary>
    public Task<IReadOnlyList<RecommendationGroup>> GetRecommendationsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<RecommendationGroup>>(new[]
        {
            new RecommendationGroup(Loc.T("Рекомендуем сегодня"), Loc.T("Серверы и сборки, которые стоит показать первыми."), new[]
            {
                new CatalogItem("srv-ft-survival", CatalogItemKind.Server, "FT Survival", "1.20.1 · Forge/Fabric", Loc.T("Основной сервер сообщества с авторизацией FT и проверкой сборки."), Loc.T("Серверы"), "avares://SyneNix.App/Assets/banner_survival.png", 4.8, 73, true, new[] { Loc.T("выживание"), Loc.T("экономика"), Loc.T("защита сборки") }),
                new CatalogItem("pack-ft-core", CatalogItemKind.Modpack, "FT Core Pack", "Minecraft 1.20.1", Loc.T("Базовая сборка клиента для доступа на проверенные серверы."), Loc.T("Сборки"), "avares://SyneNix.App/Assets/banner_modpack.png", 4.6, 0, true, new[] { "forge", "fabric", Loc.T("клиент") }),
                new CatalogItem("cust-red-cape", CatalogItemKind.Customization, "Red Tech Cape", Loc.T("Кастомизация"), Loc.T("Плащ в стилистике CalbeTia Inc."), Loc.T("Кастомизация"), "avares://SyneNix.App/Assets/banner_cosmetics.png", 4.4, 0, true, new[] { "cape", "cosmetic" })
            }),
            new RecommendationGroup(Loc.T("Новые проекты"), Loc.T("Недавно добавленные серверы, сборки и функции."), new[]
            {
                new CatalogItem("srv-ft-rpg", CatalogItemKind.Server, "FT RPG Frontier", "1.20.1 · Whitelist", Loc.T("Ролевой сервер с группами друзей и приватными событиями."), Loc.T("Серверы"), "avares://SyneNix.App/Assets/banner_rpg.png", 4.2, 18, false, new[] { "rpg", Loc.T("ивенты") }),
                new CatalogItem("news-integrity", CatalogItemKind.News, Loc.T("Проверка модов"), Loc.T("Безопасность"), Loc.T("Лаунчер сохраняет SHA-256 манифест сборки перед запуском."), Loc.T("Новости"), "avares://SyneNix.App/Assets/banner_security.png", 4.9, 0, false, new[] { "security", "manifest" })
            })
        });

    /// <summary>
    /// The group ids are parsed constants and stay the same across calls, but friend ids are
    /// generated anew each time. Code that matches friends by id between two calls therefore finds
    /// no match.
    /// </summary>
    public Task<IReadOnlyList<FriendGroup>> GetFriendGroupsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<FriendGroup>>(new[]
        {
            new FriendGroup(Guid.Parse("11111111-1111-1111-1111-111111111111"), Loc.T("Основная команда"), new[] { new Friend(Guid.NewGuid(), "StoneMason", FriendStatus.Playing, "FT Survival", DateTimeOffset.UtcNow.AddMinutes(-3)), new Friend(Guid.NewGuid(), "BlueLantern", FriendStatus.Online, null, DateTimeOffset.UtcNow.AddMinutes(-10)), new Friend(Guid.NewGuid(), "QuietRiver", FriendStatus.Offline, null, DateTimeOffset.UtcNow.AddHours(-1)) }),
            new FriendGroup(Guid.Parse("22222222-2222-2222-2222-222222222222"), Loc.T("Тестеры"), new[] { new Friend(Guid.NewGuid(), "PixelOtter", FriendStatus.Offline, null, DateTimeOffset.UtcNow.AddDays(-1)), new Friend(Guid.NewGuid(), "IronSpark", FriendStatus.Online, null, DateTimeOffset.UtcNow.AddMinutes(-25)) })
        });

    /// <summary>
    /// The buildId is ignored. The map and the set are empty but compare keys case-insensitively,
    /// and the last flag is set to true.
    /// </summary>
    public Task<ModPolicy> GetModPolicyAsync(string buildId, CancellationToken cancellationToken)
        => Task.FromResult(new ModPolicy(
            "mock-policy-1",
            DateTimeOffset.UtcNow,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new[] { "wurst", "meteor", "impact", "baritone", "xray", "cheat", "hack" },
            BlockUnknownMods: true));

    public Task SubmitBuildManifestAsync(BuildManifest manifest, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
