/*
 * Pairs each live pcap capture device with the .NET NetworkInterface for the same adapter and
 * turns the pair into an AdapterInfo holding the MAC, IPv4 addresses with prefix lengths, DHCP
 * flag, interface index, IPv6 link-local address and IPv4 gateways. CheckNpcap reports in words
 * whether the capture library loads; calling GetAdapters when it does not lets the same failures
 * escape as exceptions. GetAdapters, Refresh and FindNic keep no state, and each call enumerates
 * the system's interfaces afresh.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using NetFinder.Core.Net;
using SharpPcap;
using SharpPcap.LibPcap;

namespace NetFinder.Core.Capture;

/// <summary>
/// Bridges the two worlds on Windows: SharpPcap/Npcap speaks in pcap names
/// (<c>\Device\NPF_{GUID}</c>), while everything that needs addresses
/// (subnet, gateway, MAC) speaks <see cref="NetworkInterface"/>. The GUID is
/// the join key.
/// </summary>
public static class AdapterService
{
    public const string NpcapDownloadUrl = "https://npcap.com/#download";

    /// <summary>
    /// Returns null when Npcap is installed and loads; otherwise a message
    /// for the user.
    /// </summary>
    public static string? CheckNpcap()
    {
        // SpecialFolder.System is the Windows system directory, so a missing DLL is reported
        // without touching SharpPcap at all.
        var wpcap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Npcap", "wpcap.dll");
        if (!File.Exists(wpcap))
            return "Npcap is not installed. This app needs Npcap to see devices on other IP ranges.";

        try
        {
            // Reading Count forces the device list to be built, which loads the native library;
            // only the four exception types below become a message, and any other exception
            // propagates.
            _ = CaptureDeviceList.Instance.Count;
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException
                                              or PcapException
                                              or BadImageFormatException
                                              or TypeInitializationException)
        {
            return $"Npcap is installed but could not be loaded ({ex.Message}). Try reinstalling Npcap.";
        }
    }

    /// <summary>
    /// All capture-capable adapters, fully annotated, with physical
    /// interfaces first (virtual ones sink to the bottom).
    /// </summary>
    public static IReadOnlyList<AdapterInfo> GetAdapters()
    {
        // Keys are uppercased here and at lookup, so the join ignores case between pcap names and
        // interface Ids.
        var nics = NetworkInterface.GetAllNetworkInterfaces()
            .ToDictionary(n => n.Id.ToUpperInvariant(), n => n);

        var result = new List<AdapterInfo>();
        // New() builds a fresh device list instead of the cached Instance, so adapters that
        // appeared since the last call are seen; OfType drops any device that is not a live
        // libpcap one.
        foreach (var dev in CaptureDeviceList.New().OfType<LibPcapLiveDevice>())
        {
            // Npcap names carry the {GUID}; libpcap names (eth0) are the interface's own Id.
            var key = ExtractGuid(dev.Name) ?? dev.Name;
            // A capture device with no matching interface is skipped, as are loopback and tunnel
            // interfaces.
            if (!nics.TryGetValue(key.ToUpperInvariant(), out var nic)) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                                        or NetworkInterfaceType.Tunnel) continue;

            // FromNic yields null for interfaces without a six-byte MAC, and those are left out.
            var info = FromNic(dev.Name, nic);
            if (info is not null) result.Add(info);
        }

        // False sorts before true, so non-virtual adapters come first; the descending steps then
        // put up adapters and those with an IPv4 address ahead, wired before wireless, and finally
        // by name. For example, an up wired adapter with an address lists above a down wireless
        // one.
        return result
            .OrderBy(a => a.IsVirtual)        // physical first
            .ThenByDescending(a => a.IsUp)
            .ThenByDescending(a => a.IPv4.Count > 0)
            .ThenBy(a => a.IsWireless)
            .ThenBy(a => a.FriendlyName)
            .ToList();
    }

    /// <summary>Re-reads the live state of one adapter (DHCP then static, etc.).</summary>
    public static AdapterInfo? Refresh(AdapterInfo adapter)
    {
        // If the interface has vanished or FromNic rejects it, the passed snapshot comes back
        // unchanged, so a non-null adapter never yields null. The pcap name is kept from the
        // snapshot because NetworkInterface does not carry it.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Id, adapter.Id, StringComparison.OrdinalIgnoreCase));
        return nic is null ? adapter : FromNic(adapter.PcapName, nic) ?? adapter;
    }

    /// <summary>
    /// Enumerates all interfaces on each call and returns null when none has that Id, compared
    /// without case.
    /// </summary>
    public static NetworkInterface? FindNic(string id) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));

    // ---------------------------------------------------------------------

    private static AdapterInfo? FromNic(string pcapName, NetworkInterface nic)
    {
        // An interface whose physical address is not six bytes produces null, and the caller drops
        // it.
        var mac = nic.GetPhysicalAddress().GetAddressBytes();
        if (mac.Length != 6) return null;

        var props = nic.GetIPProperties();
        // Index and DHCP stay 0 and false when the IPv4 properties cannot be read.
        int index = 0;
        bool dhcp = false;
        try
        {
            var v4 = props.GetIPv4Properties();
            index = v4.Index;
            dhcp = v4.IsDhcpEnabled;
        }
        catch (Exception ex) when (ex is NetworkInformationException
                                       or PlatformNotSupportedException) { /* no IPv4 stack, or no DHCP flag off Windows */ }

        var v4Addrs = props.UnicastAddresses
            .Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(u => new AdapterIPv4(u.Address,
                                         u.PrefixLength > 0 ? u.PrefixLength
                                                            : IPv4Util.PrefixLength(u.IPv4Mask)))
            .ToList();

        // Only the first IPv6 link-local unicast address is kept.
        var linkLocal = props.UnicastAddresses
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                                 && a.IsIPv6LinkLocal);
        // Drop the scope id.
        if (linkLocal is not null)
            linkLocal = new IPAddress(linkLocal.GetAddressBytes());

        // The gateway list keeps only IPv4 entries and leaves out 0.0.0.0.
        return new AdapterInfo
        {
            PcapName = pcapName,
            Id = nic.Id,
            FriendlyName = nic.Name,
            Description = nic.Description,
            Mac = mac,
            IfIndex = index,
            IsUp = nic.OperationalStatus == OperationalStatus.Up,
            IsWireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
            DhcpEnabled = dhcp,
            IPv4 = v4Addrs,
            IPv6LinkLocal = linkLocal,
            Gateways = props.GatewayAddresses
                .Select(g => g.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !a.Equals(IPAddress.Any))
                .ToList(),
        };
    }

    private static string? ExtractGuid(string pcapName)
    {
        // For a name containing {GUID} the result keeps the braces, matching the Windows form of
        // NetworkInterface.Id; a name with no brace pair, such as eth0, gives null and the caller
        // falls back to the full name.
        var start = pcapName.IndexOf('{');
        var end = pcapName.IndexOf('}');
        return start >= 0 && end > start ? pcapName[start..(end + 1)] : null;
    }
}
