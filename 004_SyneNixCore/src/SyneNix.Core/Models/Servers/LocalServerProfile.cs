using System.Diagnostics.CodeAnalysis;

namespace SyneNix.Core.Models.Servers;

/// <summary>
/// User configured local server. Stored separately from launcher instances so operators can keep a
/// dedicated server folder and optionally publish it through the FT tunnel.
/// </summary>
[SuppressMessage("Design", "S107:Methods should not have too many parameters", Justification = "This immutable domain record is self-describing; a constructor wrapper would duplicate the model without improving clarity.")]
public sealed record LocalServerProfile(
    Guid Id,
    string Name,
    LocalServerKind Kind,
    string MinecraftVersion,
    string LoaderVersion,
    string WorkingDirectory,
    string PublicHostName,
    int Port,
    int MaxPlayers,
    int MemoryMb,
    bool UseFtTunnel,
    LocalServerState State,
    string? JavaPath = null,
    string? JvmAgent = null,
    string? WorldSessionKey = null);

/// <summary>One row in a server.properties file.</summary>
public sealed record ServerProperty(string Key, string Value, string Description);

/// <summary>One player known to the server (online, op, or banned).</summary>
public sealed record ServerPlayer(string Name, string Uuid, bool Online, bool IsOperator, bool IsBanned);
