using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Localization;

namespace SyneNix.Core.Services.Servers;

/// <summary>
/// A friend's invite: one short session key, server metadata, and the host's own
/// server address.
/// </summary>
public sealed record FriendServerInvite(
    string SessionKey,
    Guid HostPlayerId,
    string HostName,
    string ServerName,
    string Address,
    string MinecraftVersion,
    DateTimeOffset ExpiresAt);
