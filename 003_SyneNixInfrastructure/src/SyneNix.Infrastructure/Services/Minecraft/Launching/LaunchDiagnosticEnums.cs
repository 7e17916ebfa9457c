/*
 * Declares enums for launch diagnostics: culprit-search outcome and diagnostic severity.
 */
using SyneNix.Core.Models.Builds;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

public enum CulpritOutcome
{
    Asking,
    Found,
    NotTheMods
}

public enum DiagnosticLevel
{
    Ok,
    Warning,
    Problem,
    Unknown
}
