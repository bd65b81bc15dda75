using System.Net;
using NetFinder.Core.Net;

namespace NetFinder.Core.Capture;

/// <summary>
/// A single IPv4 address bound to an interface, plus its CIDR prefix length.
/// </summary>
public sealed record AdapterIPv4(IPAddress Address, int PrefixLength)
{
    public override string ToString() => $"{Address}/{PrefixLength}";

    /// <summary>
    /// Does this address's subnet contain <paramref name="ip"/>?
    /// </summary>
    public bool Contains(IPAddress ip) => IPv4Util.InSubnet(ip, Address, PrefixLength);
}

/// <summary>
/// One network adapter available for capture.
/// </summary>
public sealed record AdapterInfo
{
    /// <summary>
    /// Matched as case-insensitive substrings of Description or FriendlyName, so short entries like
    /// "vpn" or "tap-" also hit longer names; "tap-" and "tap " carry their trailing character so a
    /// bare "tap" inside an unrelated word does not match.
    /// </summary>
    private static readonly string[] VirtualHints =
    {
        "virtual", "hyper-v", "vmware", "virtualbox", "vbox", "tap-", "tap ", "wintun",
        "wireguard", "openvpn", "vpn", "loopback", "bluetooth", "wi-fi direct",
        "zerotier", "tailscale", "npcap",
    };

    /// <summary>
    /// Device name as SharpPcap will accept it
    /// (e.g. "\\Device\\NPF_{GUID}" on Windows, eth0/wlan0 on Linux).
    /// </summary>
    public required string PcapName { get; init; }

    /// <summary>
    /// AdapterId, e.g. GUID on Windows.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Human-readable interface name, e.g. "Ethernet" or "Wi-Fi".
    /// </summary>
    public required string FriendlyName { get; init; }

    /// <summary>
    /// Vendor/driver string, e.g. "Intel(R) 82579LM".
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// Hardware address as raw 6 bytes.
    /// </summary>
    public required byte[] Mac { get; init; }

    /// <summary>
    /// OS-level interface index.
    /// </summary>
    public int IfIndex { get; init; }

    /// <summary>
    /// True when the adapter is up.
    /// </summary>
    public bool IsUp { get; init; }

    /// <summary>
    /// True when the adapter is a wireless interface.
    /// </summary>
    public bool IsWireless { get; init; }

    /// <summary>
    /// DHCP is enabled on this interface.
    /// </summary>
    public bool DhcpEnabled { get; init; }

    /// <summary>
    /// Every IPv4 bound to the adapter.
    /// </summary>
    public IReadOnlyList<AdapterIPv4> IPv4 { get; init; } = Array.Empty<AdapterIPv4>();

    /// <summary>
    /// IPv6 link-local address of the adapter, if any.
    /// </summary>
    public IPAddress? IPv6LinkLocal { get; init; }

    /// <summary>
    /// Gateway addresses of the adapter.
    /// </summary>
    public IReadOnlyList<IPAddress> Gateways { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// The hardware address formatted as text.
    /// </summary>
    public string MacText => MacUtil.Format(Mac);

    /// <summary>
    /// Heuristic: adapters with these hints are probably virtual, tunnel or
    /// otherwise non-physical interfaces and should rank lower by default.
    /// </summary>
    public bool IsVirtual =>
        VirtualHints.Any(h => Description.Contains(h, StringComparison.OrdinalIgnoreCase) ||
                              FriendlyName.Contains(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does the adapter have a subnet that covers <paramref name="ip"/>?
    /// </summary>
    public bool IsInOwnSubnet(IPAddress ip) => IPv4.Any(a => a.Contains(ip));

    /// <summary>
    /// The adapter's own IPv4 on the subnet containing <paramref name="ip"/>,
    /// or null if none.
    /// </summary>
    public IPAddress? OwnAddressFor(IPAddress ip) =>
        IPv4.FirstOrDefault(a => a.Contains(ip))?.Address;

    public string DisplayName
    {
        // Rebuilt on every read rather than cached, so it always reflects the current IPv4 list
        // and IsUp value.
        get
        {
            // An adapter with no bound IPv4 says so explicitly instead of leaving an empty gap
            // after the colon.
            var ip = IPv4.Count == 0 ? "no IPv4" : string.Join(", ", IPv4.Select(a => a.ToString()));
            // Only a down adapter gets a suffix; an up adapter shows nothing extra.
            var state = IsUp ? "" : " (disconnected)";
            // FriendlyName comes first so adapters sort and read by name.
            return $"{FriendlyName}: {ip}{state}";
        }
    }

    /// <summary>
    /// Reuses DisplayName so lists and debug output show the same text as the UI label.
    /// </summary>
    public override string ToString() => DisplayName;
}
