/*
 * Immutable record of one named health issue; HealthBoard keys it by Key and uses with-copies to
 * set FirstSeen, LastSeen and Active.
 */
using System.Net;

namespace NetFinder.Core.Health;

public sealed record HealthIssue
{
    public required string Key { get; init; }
    public required HealthKind Kind { get; init; }
    public required string Title { get; init; }
    public string Detail { get; init; } = "";
    public IPAddress? Ip { get; init; }
    public IReadOnlyList<string> Macs { get; init; } = [];
    public DateTime FirstSeen { get; init; }
    public DateTime LastSeen { get; init; }
    public bool Active { get; init; } = true;
}
