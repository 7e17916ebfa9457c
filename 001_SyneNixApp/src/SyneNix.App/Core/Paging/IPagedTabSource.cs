/*
 * Declares a generic source that returns one cursor-addressed page of items for each call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Core.Paging;

public interface IPagedTabSource<T>
{
    ValueTask<CursorPage<T>> LoadPageAsync(string? cursor, int pageSize, CancellationToken cancellationToken);
}
