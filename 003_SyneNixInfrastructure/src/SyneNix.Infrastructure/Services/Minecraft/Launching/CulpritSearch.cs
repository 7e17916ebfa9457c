namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
///     Binary search over the mods a player has switched off themselves, for the mod that stops the game starting:
///     every question switches some of them <i>on</i> again, and the answer says whether the game still fails.
/// </summary>
/// <remarks>
///     <para>
///         The unit of search is not the jar but the <i>cluster</i>: a mod that required another one is switched off
///         together with it, because switching the required one on alone would fail for a reason that is not the
///         culprit's. Clusters holding a file the crash report names are placed first, so they are the first to be
///         tested.
///     </para>
///     <para>
///         A game that still fails with every one of these mods off is not a finding: it is reported as
///         <see cref="CulpritOutcome.NotTheMods"/>, because nothing the player switched off is the problem in that
///         case.
///     </para>
/// </remarks>
public sealed class CulpritSearch
{
    private List<IReadOnlyList<string>> _candidates;
    /// <summary>
    /// Holds the half that KeepNow handed out until Report, so the answer applies to exactly that
    /// set.
    /// </summary>
    private List<IReadOnlyList<string>>? _testing;
    private bool _baselineDone;

    /// <summary>The culprit, when one was found, always under its file name.</summary>
    public IReadOnlyList<string> Culprit { get; private set; } = [];

    public CulpritSearch(IReadOnlyList<ModJar> jars, IEnumerable<string>? suspectFiles = null)
    {
        var suspects = new HashSet<string>(
            suspectFiles ?? [], StringComparer.OrdinalIgnoreCase
        );
        // Clusters naming a suspect go first. Ties are ordered by first file name, which keeps the
        // split order stable between runs.
        _candidates = Groups(jars)
            .OrderByDescending(group => group.Any(suspects.Contains))
            .ThenBy(group => group[0], StringComparer.OrdinalIgnoreCase)
            .ToList();
        TotalGroups = _candidates.Count;
    }

    public int TotalGroups { get; }

    public int Step { get; private set; }

    public CulpritOutcome Outcome { get; private set; } = CulpritOutcome.Asking;

    /// <summary>
    /// One baseline attempt plus ceil(log2 n) halvings, e.g. 5 clusters give 1 + 3 = 4.
    /// </summary>
    public int StepsLeft =>
        Outcome == CulpritOutcome.Asking
            ? (_baselineDone ? 0 : 1) + (int)Math.Ceiling(Math.Log2(Math.Max(1, _candidates.Count)))
            : 0;

    /// <summary>
    ///     What to put back on for the next attempt: nothing for the first attempt, then the first half of the
    ///     clusters still under suspicion.
    /// </summary>
    public IReadOnlyList<string> KeepNow
    {
        get
        {
            if (Outcome != CulpritOutcome.Asking)
            {
                throw new InvalidOperationException("The search is over.");
            }

            if (!_baselineDone)
            {
                return [];
            }

            // The first half rounds up, so 5 clusters test 3. The result is cached, so repeated
            // reads return the same set.
            _testing ??= _candidates.Take((_candidates.Count + 1) / 2).ToList();
            return _testing.SelectMany(group => group).ToArray();
        }
    }

    public void Report(bool crashed)
    {
        if (Outcome != CulpritOutcome.Asking)
        {
            throw new InvalidOperationException("The search is over.");
        }

        Step++;
        // The baseline runs with all these mods off. A crash there, or having no clusters at all,
        // means the mods are not the cause.
        if (!_baselineDone)
        {
            _baselineDone = true;
            if (crashed || _candidates.Count == 0)
            {
                Outcome = CulpritOutcome.NotTheMods;
            }
            else
            {
                Settle();
            }

            return;
        }

        // After the baseline, KeepNow must be read before each Report.
        var testing = _testing ?? throw new InvalidOperationException("KeepNow was not taken for this step.");
        // A crash with this half on keeps the suspicion on it; otherwise it moves to the clusters
        // left off.
        _candidates = crashed ? testing : _candidates.Except(testing).ToList();
        _testing = null;
        if (_candidates.Count == 0)
        {
            Outcome = CulpritOutcome.NotTheMods;
        }
        else
        {
            Settle();
        }
    }

    private void Settle()
    {
        if (_candidates.Count != 1)
        {
            return;
        }

        Outcome = CulpritOutcome.Found;
        Culprit = _candidates[0];
    }

    /// <summary>
    ///     Clusters the jars by their dependency graph, so that no question turns one cluster's mods on while leaving
    ///     another part of it off and tests something that could not run either way.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Groups(IReadOnlyList<ModJar> jars)
    {
        // Union-find over jar indices; each cluster is one root.
        var parent = Enumerable.Range(0, jars.Count).ToArray();

        int Find(int index) =>
            parent[index] == index
                ? index
                : parent[index] = Find(parent[index]);

        var owners = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < jars.Count; index++)
        {
            foreach (var id in jars[index].Ids)
            {
                // When two jars declare the same id, the first one owns it.
                owners.TryAdd(id, index);
            }
        }

        for (var index = 0; index < jars.Count; index++)
        {
            foreach (var id in jars[index].Depends)
            {
                // Dependencies that no jar here provides are ignored.
                if (owners.TryGetValue(id, out var other))
                {
                    parent[Find(index)] = Find(other);
                }
            }
        }

        return Enumerable.Range(0, jars.Count)
            .GroupBy(Find)
            .Select(group => group.Select(index => jars[index].FileName)
                .Order(StringComparer.OrdinalIgnoreCase).ToArray()
            )
            .ToList();
    }
}
