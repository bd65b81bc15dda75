namespace NetFinder.Core.Discovery.Parsers;

/// <summary>A device as announced over SSDP / UPnP.</summary>
public sealed record SsdpInfo
{
    /// <summary>
    /// No member is required, so a record with every value null is valid.
    /// </summary>
    public string? Server { get; init; }   // SERVER header: OS / stack hint
    public string? Location { get; init; } // LOCATION header: descriptor URL
    public string? Type { get; init; }     // NT / ST header: device type
}
