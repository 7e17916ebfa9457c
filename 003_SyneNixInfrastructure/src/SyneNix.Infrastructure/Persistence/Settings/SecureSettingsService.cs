using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Security;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Persistence.Settings;

/// <summary>Keeps API tokens and keys in the secret store; settings.json holds only a marker for them.</summary>
public sealed class SecureSettingsService : ISettingsService
{
    private const string StoredMarker = "__stored_in_secret_store__";

    private static readonly SecretSetting[] Secrets =
    [
        new(nameof(LauncherSettings.ModrinthApiToken), x => x.ModrinthApiToken, (x, v) => x with { ModrinthApiToken = v }),
        new(nameof(LauncherSettings.CurseForgeApiKey), x => x.CurseForgeApiKey, (x, v) => x with { CurseForgeApiKey = v }),
        new(nameof(LauncherSettings.TechnicApiKey), x => x.TechnicApiKey, (x, v) => x with { TechnicApiKey = v }),
        new(nameof(LauncherSettings.PasteApiToken), x => x.PasteApiToken, (x, v) => x with { PasteApiToken = v })
    ];

    private readonly JsonSettingsService _fileSettings;
    private readonly ISecretStore _secretStore;
    private volatile Snapshot? _last;

    public SecureSettingsService(JsonSettingsService fileSettings, ISecretStore secretStore)
    {
        _fileSettings = fileSettings;
        _secretStore = secretStore;
    }

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken)
    {
        var stored = await _fileSettings.LoadAsync(cancellationToken);
        var last = _last;
        if (last is not null && ReferenceEquals(last.Stored, stored))
            return last.Loaded;

        var loaded = stored;
        foreach (var secret in Secrets)
        {
            // An empty value has no secret; a plain value is from an older file and moves to the store on save.
            if (secret.Get(stored) != StoredMarker)
                continue;
            try
            {
                var value = await _secretStore.ReadSecretAsync(secret.Name, cancellationToken);
                loaded = secret.With(loaded, value ?? "");
            }
            catch (SecretStorageUnavailableException)
            {
                // The marker stays: callers treat it as "no value", and saving it back keeps the secret untouched.
            }
        }

        _last = new Snapshot(stored, loaded);
        return loaded;
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        var last = _last;
        var stored = settings;
        foreach (var secret in Secrets)
        {
            var value = secret.Get(settings) ?? "";
            if (value == StoredMarker)
                continue;

            var inFile = value.Length == 0 ? "" : StoredMarker;
            stored = secret.With(stored, inFile);
            if (last is not null && secret.Get(last.Loaded) == value && secret.Get(last.Stored) == inFile)
                continue;

            if (value.Length == 0)
                await _secretStore.DeleteSecretAsync(secret.Name, cancellationToken);
            else
                await _secretStore.SaveSecretAsync(secret.Name, value, cancellationToken);
        }

        await _fileSettings.SaveAsync(stored, cancellationToken);
        _last = new Snapshot(stored, settings);
    }

    private sealed record SecretSetting(
        string Property,
        Func<LauncherSettings, string> Get,
        Func<LauncherSettings, string, LauncherSettings> With)
    {
        public string Name => "settings." + Property;
    }

    private sealed record Snapshot(LauncherSettings Stored, LauncherSettings Loaded);
}
