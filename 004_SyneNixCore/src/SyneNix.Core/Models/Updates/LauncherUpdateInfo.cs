namespace SyneNix.Core.Models.Updates
{
    /// <summary>
    /// ランチャー更新情報。バージョン、URL、SHA-256 を含む。
    /// Launcher update information including version, URL, and SHA-256.
    /// </summary>
    public sealed record LauncherUpdateInfo(
        string CurrentVersion,
        string LatestVersion,
        string Channel,
        bool UpdateAvailable,
        string DownloadUrl,
        string Sha256,
        DateTimeOffset PublishedAtUtc,
        string ReleaseNotes,
        string? Signature = null,
        string SignatureAlgorithm = "RS256",
        string? SignaturePublicKeyPem = null,
        string? SignatureKeyId = null)
    {
        /// <summary>プラットフォーム (e.g., "windows-x64")</summary>
        public string Platform { get; init; } = string.Empty;

        /// <summary>最小サポートバージョン</summary>
        public string MinimumSupportedVersion { get; init; } = string.Empty;

        /// <summary>パッケージサイズ (bytes)</summary>
        public long PackageSize { get; init; }

        /// <summary>有効期限</summary>
        public DateTimeOffset ExpiresAtUtc { get; init; }

        /// <summary>必須更新かどうか</summary>
        public bool IsMandatory { get; init; }

        /// <summary>チェック失敗時のエラー理由</summary>
        public string? CheckError { get; init; }
    }
}
