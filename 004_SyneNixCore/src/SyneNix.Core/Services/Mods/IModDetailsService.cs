/*
 * Fetches full details for a mod taken from search results.
 */
using SyneNix.Core.Models.Mods;

namespace SyneNix.Core.Services.Mods;

public interface IModDetailsService
{
    Task<ModDetails> GetAsync(ModSearchResult mod, CancellationToken cancellationToken);
}
