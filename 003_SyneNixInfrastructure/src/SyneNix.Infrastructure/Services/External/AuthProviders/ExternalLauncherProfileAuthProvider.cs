/*
 * Signs a player in by reading profile names and ids from the official launcher's account files
 * and saving them as a local account. It first checks the request's provider and that the setting
 * allows it. ReadProfilesAsync walks every account file that exists under MinecraftDirectory. Add
 * keeps only entries with a name and a parseable id, while Text and Children read the JSON without
 * throwing on unexpected shapes. AuthenticateAsync then picks the selected profile or the one
 * matching the login, stores the account and returns a session that carries no tokens.
 */
using System.Text.Json;
using SyneNix.Core.Auth;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Services.External.AuthProviders;

/// <summary>
/// Signs in with the player profile of the official Minecraft launcher installed beside SyneNix,
/// available only while <c>EnableExternalLauncherProfiles</c> is on. Only the profile's name and
/// id are read from the launcher's account files in the .minecraft folder — its selected account,
/// or the one named by the login; no token or other secret is copied.
/// </summary>
public sealed class ExternalLauncherProfileAuthProvider : IAuthProvider
{
    // Newer launchers (and the Microsoft Store one) keep accounts apart; older ones in the profiles file.
    private static readonly string[] AccountFiles =
        ["launcher_accounts.json", "launcher_accounts_microsoft_store.json", "launcher_profiles.json"];

    private readonly ISettingsService _settings;
    private readonly IAccountStore _accountStore;

    public ExternalLauncherProfileAuthProvider(ISettingsService settings, IAccountStore accountStore)
    {
        _settings = settings;
        _accountStore = accountStore;
    }

    public AuthProviderKind Kind => AuthProviderKind.ExternalLauncherProfile;

    public string DisplayName => Loc.T("Профиль другого лаунчера");

    public async Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken)
    {
        if (request.Provider is not AuthProviderKind.ExternalLauncherProfile)
        {
            return AuthResult.Failure("AUTH_PROVIDER_MISMATCH", Loc.T("Неверный провайдер авторизации."));
        }

        // Settings are loaded on every attempt, so turning the option off takes effect at the next
        // sign-in.
        if (!(await _settings.LoadAsync(cancellationToken)).EnableExternalLauncherProfiles)
        {
            return AuthResult.Failure("AUTH_PROVIDER_DISABLED", Loc.T("Профили других лаунчеров выключены в настройках."));
        }

        // All account files are read again on each call; nothing is cached.
        var profiles = await ReadProfilesAsync(MinecraftDirectory(), cancellationToken);
        var login = request.Login?.Trim();
        // OrderByDescending is stable, so with no login this picks the first selected profile in
        // file order, or the first profile read if none is selected. A login is matched against
        // the name ignoring case, and the first match wins.
        var profile = string.IsNullOrEmpty(login)
            ? profiles.OrderByDescending(p => p.Selected).FirstOrDefault()
            : profiles.FirstOrDefault(p => string.Equals(p.Name, login, StringComparison.OrdinalIgnoreCase));
        // An empty list or no match yields the default tuple, whose Name is null.
        if (profile.Name is null)
        {
            return AuthResult.Failure("AUTH_PROFILE_NOT_FOUND", Loc.T("Профиль игрока другого лаунчера не найден."));
        }

        // The profile's id becomes the account id. The 'N' format writes it as 32 hex digits
        // without hyphens after the 'minecraft:' prefix.
        var account = new LauncherAccount(
            profile.Id,
            profile.Name,
            AuthProviderKind.ExternalLauncherProfile,
            ExternalSubject: $"minecraft:{profile.Id:N}",
            CreatedAt: DateTimeOffset.UtcNow);
        await _accountStore.SaveAccountAsync(account, cancellationToken);

        // The session has empty tokens, never expires and has the single role 'external'.
        return AuthResult.Success(new UserSession(
            account.Id,
            account.DisplayName,
            AuthProviderKind.ExternalLauncherProfile,
            AccessToken: string.Empty,
            RefreshToken: string.Empty,
            ExpiresAt: DateTimeOffset.MaxValue,
            Roles: ["external"]));
    }

    /// <summary>
    /// On Windows this is .minecraft under the roaming application data folder, on macOS
    /// Library/Application Support/minecraft under the home folder, and on any other system
    /// .minecraft in the home folder.
    /// </summary>
    private static string MinecraftDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return OperatingSystem.IsMacOS()
            ? Path.Combine(home, "Library", "Application Support", "minecraft")
            : Path.Combine(home, ".minecraft");
    }

    private static async Task<List<(string Name, Guid Id, bool Selected)>> ReadProfilesAsync(
        string directory,
        CancellationToken cancellationToken)
    {
        var profiles = new List<(string Name, Guid Id, bool Selected)>();
        // Files are read in AccountFiles order and missing ones are skipped, so profiles from
        // several files are merged, duplicates included.
        foreach (var file in AccountFiles.Select(name => Path.Combine(directory, name)).Where(File.Exists))
        {
            try
            {
                // Shared read-write and delete access lets the file be read while the other
                // launcher has it open.
                await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                var root = document.RootElement;

                // launcher_accounts*.json: accounts.{localId}.minecraftProfile {id, name}, activeAccountLocalId.
                var active = Text(root, "activeAccountLocalId");
                foreach (var account in Children(root, "accounts"))
                {
                    // A non-object account gives a default element, which Text turns into nulls,
                    // and Add then drops the entry.
                    var minecraft = account.Value.ValueKind == JsonValueKind.Object
                                    && account.Value.TryGetProperty("minecraftProfile", out var value) ? value : default;
                    // A null active id matches no account, because property names are never null.
                    Add(profiles, Text(minecraft, "name"), Text(minecraft, "id"), account.Name == active);
                }

                // launcher_profiles.json: authenticationDatabase.{account}.profiles.{id}.displayName, selectedUser.
                var selected = root.ValueKind == JsonValueKind.Object
                               && root.TryGetProperty("selectedUser", out var user) ? user : default;
                foreach (var account in Children(root, "authenticationDatabase"))
                {
                    foreach (var player in Children(account.Value, "profiles"))
                    {
                        // In this format the profile's property name is its id. A profile counts
                        // as selected only when both the account and the profile of selectedUser
                        // match.
                        Add(profiles, Text(player.Value, "displayName"), player.Name,
                            account.Name == Text(selected, "account") && player.Name == Text(selected, "profile"));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable file of the other launcher just offers no profiles.
            }
        }

        return profiles;
    }

    /// <summary>
    /// Guid.TryParse accepts 32-digit ids without hyphens as well as hyphenated ones and returns
    /// false on null, so entries without a usable id are skipped silently.
    /// </summary>
    private static void Add(List<(string Name, Guid Id, bool Selected)> profiles, string? name, string? id, bool selected)
    {
        if (!string.IsNullOrWhiteSpace(name) && Guid.TryParse(id, out var guid))
        {
            profiles.Add((name, guid, selected));
        }
    }

    /// <summary>
    /// Any other shape gives null rather than throwing: not an object, no such property, or a
    /// non-string value such as a number. A default element counts as not an object.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A missing property, a non-object property or a non-object element gives no children, so
    /// loops over unexpected JSON simply do nothing.
    /// </summary>
    private static IEnumerable<JsonProperty> Children(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject()
            : Enumerable.Empty<JsonProperty>();
}
