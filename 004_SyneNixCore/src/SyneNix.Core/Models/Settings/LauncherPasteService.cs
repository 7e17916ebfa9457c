/*
 * Paste services for sharing logs; McLogs is the default (zero) value.
 */
namespace SyneNix.Core.Models.Settings;

public enum LauncherPasteService
{
    McLogs,
    ZeroXZero,
    PasteGg,
    Hastebin,
}
