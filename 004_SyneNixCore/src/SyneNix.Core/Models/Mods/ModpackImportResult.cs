/*
 * Reports a modpack import's success, format, message and an optional resulting group.
 */
namespace SyneNix.Core.Models.Mods;

public sealed record ModpackImportResult(
    bool Success,
    string Format,
    string Message,
    ModGroup? ImportedGroup);
