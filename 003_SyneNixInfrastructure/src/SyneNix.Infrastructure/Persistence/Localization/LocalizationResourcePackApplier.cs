/*
 * Applies a cached localization resource pack. It reads the pack's JSON file, checks the pack's
 * culture against the manifest reference, and hands the pack to the runtime localization service.
 * The service's snapshot result is reduced to a plain Result, which keeps the error code and
 * message on failure.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Localization;
using SyneNix.Core.Services.Resources;
using System.Text.Json;

namespace SyneNix.Infrastructure.Persistence.Localization;

public sealed class LocalizationResourcePackApplier(
    ILocalizationRuntimeService localizationRuntime) : IResourcePackApplier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public ResourcePackKind Kind => ResourcePackKind.Localization;

    public async Task<Result> ApplyAsync(
        ResourcePackReference reference,
        CachedResourcePack cachedPack,
        CancellationToken cancellationToken)
    {
        // Open or parse errors, including malformed JSON, are not caught here and reach the
        // caller; only a literal null becomes LOCALIZATION_PACK_EMPTY.
        await using FileStream stream = File.OpenRead(cachedPack.FilePath);
        LocalizationPack? localizationPack = await JsonSerializer
            .DeserializeAsync<LocalizationPack>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        if (localizationPack is null)
            return Result.Fail("LOCALIZATION_PACK_EMPTY", "Localization pack file is empty or corrupted.");

        // The comparison is case-insensitive, so en-us in the pack matches en-US in the reference.
        if (!string.Equals(localizationPack.Culture, reference.Culture, StringComparison.OrdinalIgnoreCase))
            return Result.Fail(
                "LOCALIZATION_PACK_CULTURE_MISMATCH",
                "Localization pack culture does not match manifest reference.");

        Result<LocalizationRuntimeSnapshot> result = await localizationRuntime
            .ApplyPackAsync(localizationPack, cancellationToken)
            .ConfigureAwait(false);
        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorCode, result.ErrorMessage);
    }
}
