using System.Text.Json;
using System.Security.Cryptography;

namespace SyneNix.Core.Services.Launching;

/// <summary>
/// One client mod file for a join attestation: the file name and its content hash.
/// </summary>
public sealed record ClientModFile(
    string Name,
    string Sha256);
