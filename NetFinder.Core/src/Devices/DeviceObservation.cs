using System.Net;

namespace NetFinder.Core.Devices;

/// <summary>
/// One fact-with-source observation about a device on the LAN, as reported by a vendor
/// protocol, a name service, or a plain identity source.
/// </summary>
public sealed record DeviceObservation
{
    /// <summary>The device's base MAC.</summary>
    public required byte[] Mac { get; init; }

    /// <summary>
    /// Which decoder produced this.
    /// </summary>
    public required string Source { get; init; }

    /// <summary>
    /// Either address may be null when the source reported none of that family.
    /// </summary>
    public IPAddress? IPv4 { get; init; }
    public IPAddress? IPv6 { get; init; }

    /// <summary>Vendor brand fact.</summary>
    public string? Brand { get; init; }

    /// <summary>Friendly name fact.</summary>
    public string? Name { get; init; }

    /// <summary>Model fact.</summary>
    public string? Model { get; init; }

    /// <summary>Firmware version as given by the source.</summary>
    public string? Firmware { get; init; }

    /// <summary>Any other information from the source that doesn't fit the other fields.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// True while <see cref="IPv4"/> is considered the device's own first-hand address.
    /// Records declare themselves confirmed by default.
    /// </summary>
    public bool IPv4IsConfirmed { get; init; } = true;
}
