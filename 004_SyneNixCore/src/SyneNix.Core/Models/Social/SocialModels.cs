namespace SyneNix.Core.Models.Social;

public sealed record SharedBuildInfo(
    Guid Id,
    string Code,
    string DisplayCode,
    string Name,
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    IReadOnlyList<SharedBuildFile> Files,
    Guid OwnerPlayerId,
    string OwnerDisplayName,
    IReadOnlyList<Guid> RecipientPlayerIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool IsNew);

public sealed record ShareBuildRequest(
    string Name,
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    IReadOnlyList<SharedBuildFile> Files,
    IReadOnlyList<Guid> RecipientPlayerIds);

public sealed record AccountSession(
    Guid Id,
    string DeviceName,
    string ClientType,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    DateTimeOffset ExpiresAt,
    bool IsCurrent);

public sealed class SocialException : Exception
{
    public SocialException(string code, string message)
        : base(message)
        => Code = code;

    public string Code { get; }
}
