/*
 * Limits that LocalizationPackValidator applies to packs; by default a signature is required and
 * at most 4,096 strings are allowed.
 */
namespace SyneNix.Infrastructure.Persistence.Localization;

public sealed class LocalizationPackValidationOptions
{
    public bool RequireSignature { get; init; } = true;

    public int MaxStrings { get; init; } = 4_096;

    public int MaxKeyLength { get; init; } = 128;

    public int MaxValueLength { get; init; } = 4_096;

    public int MaxFallbackCultures { get; init; } = 4;
}
