/*
 * Stores mod groups: read the list, save one group, or delete one by its Guid id.
 */
using SyneNix.Core.Models.Mods;

namespace SyneNix.Core.Services.Mods;

public interface IModGroupStore
{
    Task<IReadOnlyList<ModGroup>> GetGroupsAsync(CancellationToken cancellationToken);

    Task SaveGroupAsync(ModGroup group, CancellationToken cancellationToken);

    Task DeleteGroupAsync(Guid groupId, CancellationToken cancellationToken);
}
