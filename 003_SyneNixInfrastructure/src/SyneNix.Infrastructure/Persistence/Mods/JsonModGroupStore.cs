/*
 * Persists mod groups as one JSON list in the groups file. Reads return an empty list when the
 * file yields nothing, and save and delete each do a full read-modify-write of the list inside
 * JsonFileStore.LockedAsync on that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Mods;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Mods;

public sealed class JsonModGroupStore : IModGroupStore
{
    private readonly AppPaths _paths;

    public JsonModGroupStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<ModGroup>> GetGroupsAsync(CancellationToken cancellationToken)
    {
        return await JsonFileStore.ReadAsync<List<ModGroup>>(_paths.ModGroupsFile, cancellationToken) ?? new List<ModGroup>();
    }

    public async Task SaveGroupAsync(ModGroup group, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(
            _paths.ModGroupsFile,
            async () =>
            {
                var groups = (await GetGroupsAsync(cancellationToken)).ToList();
                // Removing by Id first makes save an upsert: an existing group with the same Id is
                // replaced instead of duplicated.
                groups.RemoveAll(x => x.Id == group.Id);
                groups.Add(group);
                // The list is written sorted by Name; DeleteGroupAsync keeps the existing order,
                // so the file stays sorted as long as only these two methods write it.
                await JsonFileStore.WriteAsync(_paths.ModGroupsFile, groups.OrderBy(x => x.Name).ToList(), cancellationToken);
            },
            cancellationToken);
    }

    public async Task DeleteGroupAsync(Guid groupId, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(
            _paths.ModGroupsFile,
            async () =>
            {
                // Deleting an Id that is not present still rewrites the file with the same groups.
                var groups = (await GetGroupsAsync(cancellationToken)).Where(x => x.Id != groupId).ToList();
                await JsonFileStore.WriteAsync(_paths.ModGroupsFile, groups, cancellationToken);
            },
            cancellationToken);
    }
}
