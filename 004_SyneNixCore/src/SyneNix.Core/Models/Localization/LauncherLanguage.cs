/*
 * Immutable record of a launcher language: its code, native name and completeness flag.
 */
namespace SyneNix.Core.Models.Localization;

public sealed record LauncherLanguage(string Code, string NativeName, bool IsComplete);
