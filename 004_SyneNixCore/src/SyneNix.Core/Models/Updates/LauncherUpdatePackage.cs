namespace SyneNix.Core.Models.Updates
{
    /// <summary>
    /// ダウンロード済みのランチャー更新パッケージ情報。
    /// </summary>
    public sealed record LauncherUpdatePackage(
        LauncherUpdateInfo Info,
        string PackagePath,
        string StagingDirectory,
        bool Sha256Verified,
        bool SignatureVerified,
        string NextStep);
}
