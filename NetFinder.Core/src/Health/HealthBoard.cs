using System.Collections.Concurrent;

namespace NetFinder.Core.Health;

/// <summary>Keeps named health issues. The plugin reports facts, the board holds them, the UI renders them.</summary>
public sealed class HealthBoard
{
    private readonly ConcurrentDictionary<string, HealthIssue> _issues = new();

    /// <summary>Fired when an issue appears, changes or resolves.</summary>
    public event Action<HealthIssue>? Changed;

    /// <summary>Current issues, oldest first.</summary>
    public IReadOnlyList<HealthIssue> Snapshot() =>
        _issues.Values.OrderBy(i => i.FirstSeen).ToList();

    public int ActiveCount => _issues.Values.Count(i => i.Active);

    public void Report(HealthIssue issue)
    {
        var now = DateTime.Now;
        // On re-report, FirstSeen survives only while the issue is still active; a resolved issue
        // that comes back starts a fresh FirstSeen.
        var stored = _issues.AddOrUpdate(issue.Key,
            _ => issue with { FirstSeen = issue.FirstSeen == default ? now : issue.FirstSeen,
                              LastSeen = now, Active = true },
            (_, old) => issue with { FirstSeen = old.Active ? old.FirstSeen : now, LastSeen = now, Active = true });
        // Handlers run on the reporting thread, after the store is updated.
        Changed?.Invoke(stored);
    }

    public void Resolve(string key)
    {
        if (_issues.TryGetValue(key, out var old) && old.Active)
        {
            var resolved = old with { Active = false };
            // Resolved entries stay in the dictionary, so Snapshot still lists them and Report can
            // revive them. Only the copy read above is replaced, so a report made meanwhile wins.
            if (_issues.TryUpdate(key, resolved, old))   // kept as history, can report again later
                Changed?.Invoke(resolved);
        }
    }

    /// <summary>
    /// Clear raises no Changed event, so listeners must refresh on their own.
    /// </summary>
    public void Clear() => _issues.Clear();
}
