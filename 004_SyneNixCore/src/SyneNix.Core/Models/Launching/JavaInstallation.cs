/*
 * Immutable record of one Java runtime; provider and source default to "System" and "Detected".
 */
namespace SyneNix.Core.Models.Launching;

public sealed record JavaInstallation(
    string Path,
    string Version,
    int MajorVersion,
    bool IsRecommended,
    string Provider = "System",
    string Source = "Detected");
