using System.Net;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>
/// A layer-adjacent device as announced by LLDP or CDP — the switch /
/// AP / phone that sits between a host and the rest of the network.
/// </summary>
public sealed record NeighborInfo
{
    public required string Protocol { get; init; } // "LLDP" | "CDP"
    public string? SystemName { get; init; }      // LLDP sysName / CDP Device ID
    public string? Description { get; init; }     // LLDP sysDesc / CDP version string
    public string? Platform { get; init; }        // CDP-only, e.g. "cisco WS-C2960X"
    public string? PortId { get; init; }          // the neighbor's port the announcement was sent from
    /// <summary>
    /// Six bytes, set only from an LLDP MAC chassis ID. CDP never sets it.
    /// </summary>
    public byte[]? ChassisMac { get; init; }
    /// <summary>
    /// The first IPv4 found in the announcement. Null when none is carried.
    /// </summary>
    public IPAddress? ManagementIPv4 { get; init; }
}
