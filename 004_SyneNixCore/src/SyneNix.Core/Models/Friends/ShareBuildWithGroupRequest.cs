/*
 * Request data naming the group, instance and build to share, plus a message.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record ShareBuildWithGroupRequest(
    Guid GroupId,
    Guid InstanceId,
    string BuildId,
    string Message);
