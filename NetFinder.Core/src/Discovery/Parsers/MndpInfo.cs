using System.Net;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>A device as announced over MNDP.</summary>
public sealed record MndpInfo
{
    /// <summary>
    /// Every value is optional; the parser returns a record only when Mac or Identity is set.
    /// </summary>
    public byte[]? Mac { get; init; }
    public string? Identity { get; init; }      // the RouterOS system identity
    public string? Version { get; init; }       // RouterOS version
    public string? Platform { get; init; }      // e.g. "MikroTik"
    public string? Board { get; init; }         // board name, e.g. "RB951Ui-2HnD"
    public string? SoftwareId { get; init; }
    public string? InterfaceName { get; init; } // the interface the announcement left from
    public IPAddress? IPv4 { get; init; }
    public IPAddress? IPv6 { get; init; }
    public TimeSpan? Uptime { get; init; }
}
