namespace NetFinder.Core.Discovery.Parsers;

/// <summary>A device as announced over mDNS.</summary>
public sealed record MdnsInfo
{
    /// <summary>
    /// No member is required, so a record with every value null is valid.
    /// </summary>
    public string? Hostname { get; init; }
    public string? Model { get; init; }
    public string? FriendlyName { get; init; }
}
