using System;

namespace SyneNix.App.ViewModels.Components.Common;

/// <summary>
/// Process-wide page size for the paginated lists.
/// </summary>
public static class CatalogPaging
{
	private static int _pageSize = 24;

	/// <summary>The current page size, clamped to a sane range.</summary>
	public static int PageSize
	{
		get => _pageSize;
		// Out-of-range values are clamped, not rejected: 200 becomes 96 and 0 becomes 6.
		set => _pageSize = Math.Clamp(value, 6, 96);
	}
}
