using System.Text.Json;
using System.Security.Cryptography;
using SyneNix.Core.Models.Profiles;
using SyneNix.Core.Services.Profiles;
using SyneNix.Core.Models.Runtime;

namespace SyneNix.Core.Services.Launching;

/// <summary>
/// One client mod file for a join attestation: the file name and its content hash.
/// </summary>
public sealed record ClientModFile(
    string Name,
    string Sha256);
