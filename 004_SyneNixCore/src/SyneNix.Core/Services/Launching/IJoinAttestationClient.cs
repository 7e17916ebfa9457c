namespace SyneNix.Core.Services.Launching;

/// <summary>
/// Client side of the modlist attestation gate. Hashes the three client-visible
/// mod folders (wire names fixed server-side by <c>AttestedModFolders.NormalizeFolder</c>,
/// normalized with <c>AttestedModFolders.NormalizeForAttestation</c>), POSTs the set plus
/// the server key, and maps its answer to the checkpoint pipeline. Never blocks the launch
/// on its own: an unreachable attestation service yields
/// <see cref="JoinAttestationVerdict.Unavailable"/> and normal name-based behavior.
/// </summary>
public interface IJoinAttestationClient
{
    /// <summary>
    /// The verdict goes to the checkpoint pipeline; Unavailable means fall back to name-based
    /// behavior, not a block.
    /// </summary>
    Task<JoinAttestationVerdict> AttestAsync(string serverKey, IReadOnlyList<ClientModFile> files, CancellationToken cancellationToken);
}
