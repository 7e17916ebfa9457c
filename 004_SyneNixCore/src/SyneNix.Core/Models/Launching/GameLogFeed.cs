/*
 * Keeps the latest game log lines in memory, so a viewer can copy the history and then follow new
 * lines through the event.
 */
namespace SyneNix.Core.Models.Launching;

/// <summary>
/// 日志缓冲, 最多保留 MaxLines 行; 可取快照并订阅新行。
/// </summary>
public sealed class GameLogFeed
{
    public const int MaxLines = 5000;

    private readonly object _gate = new();
    private readonly List<LaunchLogLine> _lines = new();

    public event Action<LaunchLogLine>? LineAdded;

    public void Add(LaunchLogLine line)
    {
        lock (_gate)
        {
            _lines.Add(line);
            if (_lines.Count > MaxLines)
            {
                // Each Add appends one line, so this drops only the oldest line once the count
                // reaches 5001.
                _lines.RemoveRange(0, _lines.Count - MaxLines);
            }
        }

        // The event is raised after the lock is released, so slow handlers don't block other Add
        // or Snapshot calls.
        LineAdded?.Invoke(line);
    }

    public IReadOnlyList<LaunchLogLine> Snapshot()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can read it while new lines are still being added.
            return _lines.ToArray();
        }
    }
}
