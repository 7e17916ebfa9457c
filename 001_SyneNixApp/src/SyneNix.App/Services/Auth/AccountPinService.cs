namespace SyneNix.App.Services.Auth;

using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Infrastructure.Persistence.Storage;

/// <summary>Stores local PINs of account profiles and an attempt counter.</summary>
public sealed class AccountPinService
{
    /// <summary>Minimum PIN length.</summary>
    public const int MinLength = 4;

    /// <summary>Maximum PIN length.</summary>
    public const int MaxLength = 6;

    /// <summary>Free attempts before a progressive pause.</summary>
    public const int FreeAttempts = 5;

    /// <summary>The upper attempt limit that requires the password.</summary>
    public const int MaxAttempts = 8;

    private const int Iterations = 200000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _file;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _lock = new();

    /// <summary>Creates a service and stores pins in launcher data files.</summary>
    public AccountPinService(AppPaths paths, Func<DateTimeOffset>? now = null)
    {
        _file = Path.Combine(paths.Root, "account-pins.json");
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Validates PIN format; <see langword="null"/> means a valid value.</summary>
    public static string? Validate(string pin)
    {
        if (pin is null || pin.Length is < MinLength or > MaxLength || !pin.All(char.IsAsciiDigit))
        {
            return Loc.F("PIN — от {0} до {1} цифр.", MinLength, MaxLength);
        }

        return null;
    }

    /// <summary>Length of the pause after the given failed attempt number.</summary>
    public static TimeSpan PauseAfter(int failed)
        => failed < FreeAttempts ? TimeSpan.Zero : TimeSpan.FromSeconds(30 * Math.Pow(2, failed - FreeAttempts));

    /// <summary>The state of PIN and attempts of a profile.</summary>
    public PinState GetState(Guid accountId)
    {
        using var _ = _lock.EnterScope();
        if (!TryLoad(out var records))
        {
            return new PinState(true, MaxAttempts, null, true); // File corruption: fail safe to require the password.
        }

        return records.TryGetValue(accountId, out var record)
            ? new PinState(true, record.Failed, record.LockedUntilUtc, record.Failed >= MaxAttempts)
            : PinState.None;
    }

    /// <summary>Stores a new PIN and clears the previous counter and pause.</summary>
    public void Set(Guid accountId, string pin)
    {
        if (Validate(pin) is { } error)
        {
            throw new ArgumentException(error, nameof(pin));
        }

        var salt = RandomNumberGenerator.GetBytes(16);
        using var _ = _lock.EnterScope();
        var records = LoadOrStartAgain();
        records[accountId] = new PinRecord(
            Convert.ToBase64String(salt),
            Convert.ToBase64String(Derive(pin, salt, Iterations)),
            Iterations,
            0,
            null);
        Save(records);
    }

    /// <summary>Removes the account profile PIN fallback.</summary>
    public void Remove(Guid accountId)
    {
        using var _ = _lock.EnterScope();
        var records = LoadOrStartAgain();
        if (records.Remove(accountId))
        {
            Save(records);
        }
    }

    /// <summary>Clears the counter after a successful password check.</summary>
    public void ResetAttempts(Guid accountId)
    {
        using var _ = _lock.EnterScope();
        var records = LoadOrStartAgain();
        if (records.TryGetValue(accountId, out var record) && (record.Failed > 0 || record.LockedUntilUtc is not null))
        {
            records[accountId] = record with { Failed = 0, LockedUntilUtc = null };
            Save(records);
        }
    }

    /// <summary>Compares a value with the hash and updates the attempt counter.</summary>
    public PinCheck Verify(Guid accountId, string pin)
    {
        using var _ = _lock.EnterScope();
        if (!TryLoad(out var records))
        {
            return PinCheck.PasswordRequired;
        }

        if (!records.TryGetValue(accountId, out var record))
        {
            return PinCheck.NotSet;
        }

        if (record.Failed >= MaxAttempts)
        {
            return PinCheck.PasswordRequired;
        }

        if (record.LockedUntilUtc is { } locked && locked > _now())
        {
            return PinCheck.Paused;
        }

        var expected = Convert.FromBase64String(record.Hash);
        var actual = Derive(pin ?? string.Empty, Convert.FromBase64String(record.Salt), record.Iterations);
        if (CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            records[accountId] = record with { Failed = 0, LockedUntilUtc = null };
            Save(records);
            return PinCheck.Correct;
        }

        var failed = record.Failed + 1;
        var pause = PauseAfter(failed);
        records[accountId] = record with
        {
            Failed = failed,
            LockedUntilUtc = pause > TimeSpan.Zero ? _now() + pause : null
        };
        Save(records);
        return failed >= MaxAttempts ? PinCheck.PasswordRequired : PinCheck.Wrong;
    }

    /// <summary>Hash a PIN using PBKDF2, SHA256, and a clamped iteration count.</summary>
    private static byte[] Derive(string pin, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, Math.Clamp(iterations, 10_000, 5_000_000), HashAlgorithmName.SHA256, 32);

    private bool TryLoad(out Dictionary<Guid, PinRecord> records)
    {
        records = [];
        if (!File.Exists(_file))
        {
            return true;
        }

        try
        {
            records = JsonSerializer.Deserialize<Dictionary<Guid, PinRecord>>(File.ReadAllText(_file), Json) ?? [];
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Loads data, and if the file is corrupted, preserves the damaged original file and starts a new record.</summary>
    private Dictionary<Guid, PinRecord> LoadOrStartAgain()
    {
        if (TryLoad(out var records))
        {
            return records;
        }

        File.Move(_file, _file + ".damaged-" + _now().ToString("yyyyMMddHHmmss"), true);
        return [];
    }

    /// <summary>A single saving.</summary>
    private void Save(Dictionary<Guid, PinRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(records, Json));
        File.Move(temp, _file, true);
    }

    /// <summary>A single account profile fallback record.</summary>
    private sealed record PinRecord(string Salt, string Hash, int Iterations, int Failed, DateTimeOffset? LockedUntilUtc);
}
