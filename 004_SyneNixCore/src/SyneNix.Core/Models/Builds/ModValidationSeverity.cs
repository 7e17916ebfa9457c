/*
 * Validation severity levels for mods; Info is the default (zero) value.
 */
namespace SyneNix.Core.Models.Builds;

public enum ModValidationSeverity
{
    Info,
    Warning,
    Blocked,
}
