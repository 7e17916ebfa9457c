/*
 * Describes a page's search: its placeholder text, current query and popular queries, events for a
 * requested search and a changed query, and an asynchronous search call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.PageHeader;

public interface IPageSearchContext
{
    event EventHandler? SearchRequested;

    event EventHandler? SearchQueryChanged;

    string SearchPlaceholder { get; }

    string SearchQuery { get; }

    IReadOnlyList<string> PopularSearchQueries { get; }

    Task SearchAsync(string query, CancellationToken cancellationToken = default);
}
