using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

/// <summary>
/// Applies theme packs by loading the verified JSON and passing it to theme runtime.
/// </summary>
public sealed class ThemeResourcePackApplier : IResourcePackApplier
{
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
	private readonly IThemeRuntimeService _themeRuntime;

	/// <summary>
	/// Initializes a new instance of the <see cref="ThemeResourcePackApplier"/> class.
	/// </summary>
	/// <param name="themeRuntime">The runtime used to apply and persist active theme packs.</param>
	public ThemeResourcePackApplier(IThemeRuntimeService themeRuntime)
	{
		_themeRuntime = themeRuntime;
	}

	/// <summary>
	/// Gets the resource pack kind handled by this applier.
	/// </summary>
	public ResourcePackKind Kind => ResourcePackKind.Theme;

	/// <summary>
	/// Deserializes a cached theme pack and applies it to the theme runtime.
	/// </summary>
	/// <param name="reference">The manifest reference that selected this theme pack.</param>
	/// <param name="cachedPack">The cached theme pack file.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>A result indicating whether the theme pack was applied.</returns>
	public async Task<Result> ApplyAsync(ResourcePackReference reference, CachedResourcePack cachedPack, CancellationToken cancellationToken)
	{
		await using var stream = File.OpenRead(cachedPack.FilePath);
		// Web defaults apply camelCase names and case-insensitive property matching. Malformed
		// JSON throws JsonException, which this method does not catch.
		var themePack = await JsonSerializer.DeserializeAsync<ThemePack>(stream, JsonOptions, cancellationToken)
			.ConfigureAwait(false);
		// A file containing the literal JSON null deserializes to null.
		if (themePack is null)
		{
			return Result.Fail("THEME_PACK_EMPTY", "Theme pack file is empty or corrupted.");
		}

		// The pack id is compared case-insensitively, unlike the ordinal comparisons used in
		// validation.
		if (!string.Equals(themePack.Id, reference.Id, System.StringComparison.OrdinalIgnoreCase))
		{
			return Result.Fail("THEME_PACK_ID_MISMATCH", "Theme pack id does not match manifest reference.");
		}

		return await _themeRuntime.ApplyThemeAsync(themePack, cancellationToken).ConfigureAwait(false);
	}
}
