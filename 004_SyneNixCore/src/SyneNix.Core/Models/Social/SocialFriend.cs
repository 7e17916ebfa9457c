/*
 * Immutable record giving a player's id and display name, with a Since timestamp.
 */
namespace SyneNix.Core.Models.Social;

public sealed record SocialFriend(Guid PlayerId, string DisplayName, DateTimeOffset Since);
