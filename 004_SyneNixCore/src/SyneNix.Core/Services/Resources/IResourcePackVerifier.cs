/*
 * Checks a manifest's content and its signature, and compares a file against an expected SHA-256
 * value. All three checks report through Result.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourcePackVerifier
{
    /// <summary>
    /// ValidateManifest is synchronous, while the signature and file checks are async.
    /// </summary>
    Result ValidateManifest(ResourcePackManifest manifest);

    Task<Result> VerifyManifestSignatureAsync(ResourcePackManifest manifest, CancellationToken cancellationToken);

    Task<Result> VerifyFileSha256Async(string filePath, string expectedSha256, CancellationToken cancellationToken);
}
