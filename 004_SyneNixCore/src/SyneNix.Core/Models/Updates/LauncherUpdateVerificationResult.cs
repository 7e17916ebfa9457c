/*
 * Reports the SHA-256 and signature check outcomes for an update package, with a code and message.
 */
namespace SyneNix.Core.Models.Updates
{
    /// <summary>
    /// 更新パッケージの検証結果 (SHA-256 + Signature)。
    /// </summary>
    public sealed record LauncherUpdateVerificationResult(
        bool Sha256Verified,
        bool SignatureVerified,
        string Code,
        string Message)
    {
        /// <summary>
        /// A verified hash alone is not enough.
        /// </summary>
        public bool IsValid => Sha256Verified && SignatureVerified;
    }
}
