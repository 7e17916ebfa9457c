/*
 * Records describing cloud saves: an enabled flag, a quota of limits and usage, and each save's
 * identity, world, size, SHA-256 hash and update time; the exception pairs an error code with its
 * message.
 */
namespace SyneNix.Core.Services.CloudSaves;

public sealed record CloudSavesState(bool Enabled, CloudSaveQuota Quota, IReadOnlyList<CloudSaveInfo> Saves);

public sealed record CloudSaveQuota(int MaxSaves, long MaxSaveBytes, long MaxBytes, int UsedSaves, long UsedBytes);

public sealed record CloudSaveInfo(
    Guid Id,
    string WorldName,
    string? BuildName,
    string? MinecraftVersion,
    long SizeBytes,
    string Sha256,
    DateTimeOffset UpdatedAt);

public sealed class CloudSaveException : Exception
{
    public CloudSaveException(string code, string message)
        : base(message)
        => Code = code;

    public string Code { get; }
}
