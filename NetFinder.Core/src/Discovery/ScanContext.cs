using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Net;
using NetFinder.Core.Vendor;

namespace NetFinder.Core.Discovery;

/// <summary>Options for a scan.</summary>
public sealed class ScanOptions
{
    /// <summary>Passive = only watch traffic, no frames sent.</summary>
    public bool PassiveOnly { get; init; }
    /// <summary>
    /// Deep sweep: the router address probe also sweeps brands.json's deepScanRanges.
    /// </summary>
    public bool DeepSweep { get; init; }

    /// <summary>Pause between full passes of the active plugins. Default 30 s.</summary>
    public TimeSpan ActiveRepeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound on targets for the subnet sweep.</summary>
    public int MaxSweepHosts { get; init; } = 1024;
}

/// <summary>
/// Everything a scan needs: the adapter, the registry to report into, the brand catalogue,
/// how to send frames and how to log.
/// </summary>
public sealed class ScanContext
{
    private readonly Action<byte[]> _send;
    private readonly Action<string> _log;

    public AdapterInfo Adapter { get; }
    public DeviceRegistry Registry { get; }
    public BrandCatalog Brands { get; }
    public ScanOptions Options { get; }

    /// <summary>The MAC our network card uses.</summary>
    public byte[] OurMac => Adapter.Mac;

    /// <summary>Named health issues (see <see cref="Health.HealthBoard"/>).</summary>
    public Health.HealthBoard Health { get; init; } = new();

    public ScanContext(AdapterInfo adapter, DeviceRegistry registry, BrandCatalog brands,
        ScanOptions options, Action<byte[]> send, Action<string> log)
    {
        Adapter = adapter; Registry = registry; Brands = brands; Options = options;
        _send = send; _log = log;
    }

    public void Send(byte[] frame) => _send(frame);
    public void Log(string message) => _log(message);

    public void Report(DeviceObservation o) => Registry.Report(o);

    /// <summary>
    /// The address we answer with, in order of preference:
    ///   1. an IPv4 address on the adapter that is not link-local,
    ///   2. link-local as a last resort,
    ///   3. Any (0.0.0.0) only without IPv4.
    /// </summary>
    public IPAddress OurPrimaryIPv4
    {
        get
        {
            // Link-local is detected by its text prefix, so only 169.254.x.x addresses drop to
            // second choice.
            var usable = Adapter.IPv4
                .FirstOrDefault(a => !a.Address.ToString().StartsWith("169.254."))?.Address;
            return usable ?? Adapter.IPv4.FirstOrDefault()?.Address ?? IPAddress.Any;
        }
    }

    /// <summary>
    /// Is <paramref name="ip"/> safe to use as the SENDER address of an ARP probe:
    ///   - our own addresses always are,
    ///   - it is not a router (adapter gateway),
    ///   - its host octet is not .0, .1, .2, .254 or .255,
    ///   - it is not already known from the network (has a device in the registry).
    /// </summary>
    public bool IsSafeProbeSender(IPAddress ip)
    {
        // Our own addresses are checked first, so they pass even when their host octet would fail
        // the octet rule below.
        if (Adapter.IPv4.Any(a => a.Address.Equals(ip))) return true;       // our own addresses are always safe
        if (Adapter.Gateways.Any(g => g.Equals(ip))) return false;
        var h = ip.GetAddressBytes()[3];
        // Host octets 0, 1, 2, 254 and 255 are refused, as common router and broadcast addresses.
        if (h is <= 2 or >= 254) return false;
        // An address already seen on the network is not borrowed, so probes never claim a live
        // host's address.
        return !Registry.IsIPv4Known(ip);
    }

    /// <summary>
    /// A sender address on the same /24 as <paramref name="target"/>. Our own IPv4 of that
    /// subnet is used first; otherwise the configured probe sender host octet and the
    /// temp-IP host octets (3..253) are tried, skipping the target itself, addresses
    /// <paramref name="alsoInUse"/> reports as taken and addresses that are not safe.
    /// Null if nothing is free in that subnet.
    /// </summary>
    public IPAddress? SafeSenderFor(IPAddress target, Func<IPAddress, bool>? alsoInUse = null)
    {
        // When the adapter already has an address in the target's subnet, that address is used and
        // the catalogue octets are never tried.
        var own = Adapter.OwnAddressFor(target);
        if (own != null) return own;
        // The configured sender octet is tried first, then temp octets; values outside 3..253 and
        // duplicates are dropped.
        foreach (int octet in new[] { Brands.File.ProbeSenderHostOctet }
                 .Concat(Brands.File.TempIpHostOctets).Where(o => o >= 3 && o <= 253).Distinct())
        {
            var candidate = IPv4Util.WithHost(target, (byte)octet);
            // The target itself is never used as sender, since the probe asks who owns it.
            if (candidate.Equals(target)) continue;
            if (alsoInUse != null && alsoInUse(candidate)) continue;   // already in use
            if (IsSafeProbeSender(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Is this packet one of our own frames (from our adapter's MAC)?</summary>
    public bool IsFromUs(PacketContext p) => p.SourceMac.AsSpan().SequenceEqual(Adapter.Mac);
}
