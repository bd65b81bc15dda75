using System.Net;

namespace NetFinder.Core.Devices;

/// <summary>
/// Immutable point-in-time view of a device, returned from the tracker.
/// </summary>
public sealed record DeviceSnapshot
{
    /// <summary>
    /// Lower-case MAC with colons, e.g. "a4:2b:b0:12:34:56".
    /// </summary>
    public required string Mac { get; init; }

    /// <summary>
    /// Raw 6 bytes of the MAC.
    /// </summary>
    public required byte[] MacBytes { get; init; }

    /// <summary>
    /// Primary IPv4 for this device (used as the scan target IP), or
    /// <c>null</c> if unknown.
    /// </summary>
    public IPAddress? IPv4 { get; init; }

    /// <summary>
    /// Every IPv4 the device has been seen claiming.
    /// </summary>
    public IReadOnlyList<IPAddress> AllIPv4 { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Every IPv6 the device has been seen claiming.
    /// </summary>
    public IReadOnlyList<IPAddress> IPv6 { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Hardware vendor from IEEE OUI.
    /// </summary>
    public string Vendor { get; init; } = "";

    /// <summary>
    /// Brand name, with special-case entries beyond what raw OUI gives.
    /// </summary>
    public string Brand { get; init; } = "";

    /// <summary>
    /// Additional hint refining the brand.
    /// </summary>
    public string BrandHint { get; init; } = "";

    /// <summary>
    /// Friendly product name, when discovered.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Model identifier, when reported by the device.
    /// </summary>
    public string Model { get; init; } = "";

    /// <summary>
    /// Firmware version string, when reported by the device.
    /// </summary>
    public string Firmware { get; init; } = "";

    /// <summary>
    /// Extra details yielded by probes.
    /// </summary>
    public IReadOnlyList<string> Details { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Which protocols/probes contributed to this snapshot.
    /// </summary>
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Locally administered MAC (bit 1 of first byte set).
    /// </summary>
    public bool IsPrivateMac { get; init; }

    /// <summary>
    /// Device appears to answer ARP on behalf of other addresses.
    /// </summary>
    public bool IsProxyArp { get; init; }

    /// <summary>
    /// Set when the device was first observed; together with LastSeen it gives the span over which
    /// the other fields were gathered. Both use DateTime, so their Kind decides whether they
    /// compare as UTC or local time.
    /// </summary>
    public DateTime FirstSeen { get; init; }
    /// <summary>
    /// Updated each time the device is observed again, so LastSeen is never earlier than FirstSeen
    /// for a device built from live observations.
    /// </summary>
    public DateTime LastSeen { get; init; }
}
