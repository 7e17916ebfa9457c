/*
 * Keeps named secrets in one JSON vault file under the app root, each encrypted with AES-GCM under
 * a 32-byte key held in a separate key file. The key file is DPAPI-protected for the current user
 * on Windows and written raw with owner-only permissions elsewhere. The key is created lazily on
 * first use and then cached in memory. Writes reload the vault inside a file lock, change one
 * entry and write the whole vault back. Reads of entries marked with the legacy storage kind
 * decrypt with a key derived from user, machine and root, then re-save under the current key.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using SyneNix.Core.Models.Security;
using SyneNix.Core.Services.Security;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Secrets;

public sealed class FileSecretStore : ISecretStore
{
    private readonly AppPaths _paths;

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string LegacyStorageKind = "local-aes-gcm";
    private const string StorageKind = "local-aes-gcm-v2";

    /// <summary>
    /// Serializes the first load or creation of the vault key within this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Cached once loaded; after that GetVaultKey skips the gate entirely.
    /// </summary>
    private byte[]? _vaultKey;

    public FileSecretStore(AppPaths paths)
    {
        this._paths = paths;
        _gate = new SemaphoreSlim(1, 1);
    }

    private string VaultFile => Path.Combine(this._paths.Root, "secrets.vault.json");
    private string VaultKeyFile => Path.Combine(this._paths.Root, "secrets.vault.key");

    public async Task SaveSecretAsync(string name, string value, CancellationToken cancellationToken)
    {
        ValidateName(name);
        // Encryption runs outside the file lock; only the load, modify and write steps are
        // serialized.
        var encrypted = Encrypt(value, GetVaultKey());
        await JsonFileStore.LockedAsync(VaultFile, async () =>
        {
            var vault = await LoadVaultAsync(cancellationToken);
            vault.Secrets[name] = new SecretEnvelope(encrypted.Nonce, encrypted.CipherText, encrypted.Tag, DateTimeOffset.UtcNow, StorageKind);
            await JsonFileStore.WriteAsync(VaultFile, vault, cancellationToken);
        }, cancellationToken);
    }

    public async Task<string?> ReadSecretAsync(string name, CancellationToken cancellationToken)
    {
        ValidateName(name);

        var vault = await LoadVaultAsync(cancellationToken);
        if (!vault.Secrets.TryGetValue(name, out var envelope))
            return null;

        string value;
        try
        {
            // Any storage kind other than the legacy one is decrypted with the current key and
            // returned at once, with no re-save.
            if (envelope.StorageKind != LegacyStorageKind)
                return Decrypt(envelope, GetVaultKey());

            value = Decrypt(envelope, GetLegacyVaultKey());
        }
        catch (CryptographicException)
        {
            // A tag mismatch, a wrong key or a key file of the wrong length all surface here as
            // "not found" rather than as an error.
            return null;
        }

        // Re-encrypts a legacy entry with a fresh nonce under the current key, so later reads take
        // the fast path.
        await SaveSecretAsync(name, value, cancellationToken);
        return value;
    }

    public async Task DeleteSecretAsync(string name, CancellationToken cancellationToken)
    {
        ValidateName(name);
        await JsonFileStore.LockedAsync(VaultFile, async () =>
        {
            var vault = await LoadVaultAsync(cancellationToken);
            if (vault.Secrets.Remove(name))
                await JsonFileStore.WriteAsync(VaultFile, vault, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns metadata only, with nothing decrypted, sorted by name ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<StoredSecretMetadata>> ListAsync(CancellationToken cancellationToken)
    {
        var vault = await LoadVaultAsync(cancellationToken);
        return vault.Secrets
            .Select(x => new StoredSecretMetadata(x.Key, x.Value.UpdatedAtUtc, x.Value.StorageKind))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task<SecretVault> LoadVaultAsync(CancellationToken cancellationToken)
    {
        try
        {
            var vault = await JsonFileStore.ReadAsync<SecretVault>(VaultFile, cancellationToken);
            // A missing file or a null secrets map both yield an empty vault.
            return vault?.Secrets == null
                ? new SecretVault(new Dictionary<string, SecretEnvelope>())
                : vault;
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable JSON is moved aside to a file with a UTC timestamp in its name, and an
            // empty vault is returned, so the next save starts a new file.
            var backup = $"{VaultFile}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            if (File.Exists(VaultFile))
                File.Move(VaultFile, backup, true);
            return new SecretVault(new Dictionary<string, SecretEnvelope>());
        }
    }

    private static EncryptedSecret Encrypt(string value, byte[] key)
    {
        byte[] plaintext = Encoding.UTF8.GetBytes(value);
        // Each call draws a fresh random 12-byte nonce, so saving the same value twice gives
        // different ciphertexts.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        return new EncryptedSecret(
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(ciphertext),
            Convert.ToBase64String(tag));
    }

    private static string Decrypt(SecretEnvelope envelope, byte[] key)
    {
        byte[] nonce = Convert.FromBase64String(envelope.Nonce);
        byte[] ciphertext = Convert.FromBase64String(envelope.CipherText);
        byte[] tag = Convert.FromBase64String(envelope.Tag);
        byte[] plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        // Throws CryptographicException if the tag does not verify against this key and nonce.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return Encoding.UTF8.GetString(plaintext);
    }

    private byte[] GetVaultKey()
    {
        if (_vaultKey != null)
            return _vaultKey;

        this._gate.Wait();
        try
        {
            // Re-checks the cache after taking the gate, so two threads racing here create or read
            // the key only once.
            return _vaultKey ??= File.Exists(VaultKeyFile) ? ReadVaultKey() : CreateVaultKey();
        }
        finally
        {
            this._gate.Release();
        }
    }

    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("SyneNix.SecretVault.v2");

    private byte[] ReadVaultKey()
    {
        byte[] storedKey = File.ReadAllBytes(VaultKeyFile);
        byte[] key = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(storedKey, DpapiEntropy, DataProtectionScope.CurrentUser)
            : storedKey;
        // Decrypt relies on the key being exactly 32 bytes, which means AES-256.
        if (key.Length != 32)
            throw new CryptographicException("Secret vault key is invalid.");
        return key;
    }

    private byte[] CreateVaultKey()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(this._paths.Root);

        // Writes to a uniquely named temp file first, so a partly written key file never appears
        // under the real name.
        string tempPath = VaultKeyFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(tempPath, ProtectedData.Protect(key, DpapiEntropy, DataProtectionScope.CurrentUser));
        }
        else
        {
            using var stream = new FileStream(tempPath, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            stream.Write(key);
        }

        try
        {
            // The move does not overwrite: if another process created the key first, the move
            // fails.
            File.Move(tempPath, VaultKeyFile, false);
            return key;
        }
        catch (IOException) when (File.Exists(VaultKeyFile))
        {
            // Drops this process's key and adopts the one already on disk, so all writers end up
            // using a single key.
            File.Delete(tempPath);
            return ReadVaultKey();
        }
    }

    private byte[] GetLegacyVaultKey()
    {
        // Changing the user name, machine name or root path gives a different key, and entries
        // marked with the legacy storage kind then read as null.
        string context = $"SyneNix|{Environment.UserName}|{Environment.MachineName}|{this._paths.Root}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(context));
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Secret name is required.", nameof(name));
        // Rejects control characters and both slash kinds. Other punctuation is allowed because
        // names are only dictionary keys, never paths.
        if (name.Any(ch => char.IsControl(ch) || ch is '/' or '\\'))
            throw new ArgumentException("Secret name contains invalid characters.", nameof(name));
    }

    private sealed record SecretVault(Dictionary<string, SecretEnvelope> Secrets);

    private sealed record SecretEnvelope(
        string Nonce,
        string CipherText,
        string Tag,
        DateTimeOffset UpdatedAtUtc,
        string StorageKind);

    private readonly record struct EncryptedSecret(string Nonce, string CipherText, string Tag);
}
