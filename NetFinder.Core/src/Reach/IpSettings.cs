using System.Net;
using NetFinder.Core.Capture;

namespace NetFinder.Core.Reach;

/// <summary>An adapter's IPv4 settings: DHCP or static addresses, gateways and DNS servers.</summary>
public sealed record IpSettings
{
    public bool Dhcp { get; init; }

    /// <summary>The main address first, then the extra ones.</summary>
    public IReadOnlyList<AdapterIPv4> Addresses { get; init; } = [];
    public IReadOnlyList<IPAddress> Gateways { get; init; } = [];
    public IReadOnlyList<IPAddress> Dns { get; init; } = [];

    /// <summary>The DNS servers come from DHCP rather than being set by hand.</summary>
    public bool DnsFromDhcp { get; init; }

    /// <summary>One line for the user, e.g. "static 192.168.88.250/24, gateway 192.168.88.1, DNS 1.1.1.1".</summary>
    public string Describe()
    {
        string dns = Dns.Count > 0 && !DnsFromDhcp ? ", DNS " + string.Join(", ", Dns) : "";
        if (Dhcp) return "automatic (DHCP)" + dns;
        if (Addresses.Count == 0) return "static, no address" + dns;
        return $"static {Addresses[0]}"
               + (Gateways.Count > 0 ? $", gateway {Gateways[0]}" : ", no gateway") + dns
               + (Addresses.Count > 1 ? ", extra " + string.Join(", ", Addresses.Skip(1)) : "");
    }
}
