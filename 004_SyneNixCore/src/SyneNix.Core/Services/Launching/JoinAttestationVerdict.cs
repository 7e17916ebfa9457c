using System.Text.Json;
using SyneNix.Core.Services.Servers;
using System.Security.Cryptography;

namespace SyneNix.Core.Services.Launching;

/// <summary>Host-side verdict: whether the join is allowed, the policy applied, and the unexpected
/// files and missing content that were found.</summary>
public sealed record JoinAttestationVerdict(
    bool Allowed,
    string Policy,
    IReadOnlyList<string> UnexpectedFiles,
    IReadOnlyList<string> MissingContent);
