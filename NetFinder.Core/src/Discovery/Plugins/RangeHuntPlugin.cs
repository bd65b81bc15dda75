using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Looks for devices on IPv4 ranges other than our own subnet. It asks common
/// gateway addresses by ARP, then sweeps every /24 that answered or that the
/// registry, the OS neighbour cache or the configured extra ranges mention.
/// A MAC that answers in more than 16 ranges is taken for proxy ARP and its
/// answers do not open a range for sweeping.
/// </summary>
public sealed class RangeHuntPlugin : IDiscoveryPlugin
{
    public string Name => "Range hunt";

    // Most /24 networks swept per pass; also the chunk size handed to the pacer.
    private const int MaxSweepsPerRound = 32;
    private int _round;

    // The full gateway hunt runs on the first round and on every tenth after it.
    private const int HuntEveryRounds = 10;

    // Last time each address answered an ARP.
    private readonly ConcurrentDictionary<IPAddress, DateTime> _answered = new();

    // /24 networks outside our subnet that are candidates for a sweep.
    private readonly ConcurrentDictionary<uint, byte> _seenNets = new();

    // Sender MACs heard per foreign /24, and the foreign /24s heard per MAC.
    private readonly ConcurrentDictionary<uint, ConcurrentDictionary<string, byte>> _arpNets = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<uint, byte>> _netsByMac = new();

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.Arp is not { } arp) return;

        var ip = arp.SenderProtocolAddress;

        if (ip.Equals(IPAddress.Any) || !IPv4Util.IsUsableHost(ip)) return;
        _answered[ip] = DateTime.Now;

        // Only answers from other ranges are tracked per network.
        if (ctx.Adapter.IsInOwnSubnet(ip)) return;

        var mac = MacUtil.Format(arp.SenderHardwareAddress.GetAddressBytes());
        var net = Net24(ip);
        _arpNets.GetOrAdd(net, _ => new ConcurrentDictionary<string, byte>()).TryAdd(mac, 0);
        _netsByMac.GetOrAdd(mac, _ => new ConcurrentDictionary<uint, byte>()).TryAdd(net, 0);
    }

    private void CollectArpRanges(ScanContext ctx)
    {
        foreach (var (net, macs) in _arpNets)
        {
            // A range counts once any MAC answering in it is not a proxy:
            // 16 ranges or fewer, and not flagged by the registry.
            if (macs.Keys.Any(m => _netsByMac.TryGetValue(m, out var nets) && nets.Count <= DeviceRegistry.ProxyArpRangeLimit
                    && !ctx.Registry.IsProxyArpMac(MacUtil.Parse(m))))
                _seenNets.TryAdd(net, 0);
        }
    }

    private IEnumerable<string> ProxyMacs()
        => _netsByMac.Where(kv => kv.Value.Count > DeviceRegistry.ProxyArpRangeLimit).Select(kv => kv.Key);

    // Addresses whose whole /24 was already swept since the last hunt.
    private readonly HashSet<uint> _swept = [];

    /// <summary>
    /// Sweeps every candidate /24 not yet swept, up to MaxSweepsPerRound per
    /// pass and four passes, so that ranges opened by one pass are swept in the next.
    /// </summary>
    private async Task SweepPendingAsync(ScanContext ctx, bool verbose, CancellationToken ct)
    {
        // Every read and write of the swept set goes through one lock.
        for (var pass = 0; pass < 4; pass++)
        {
            List<uint> never;
            lock (_swept) never = _seenNets.Keys.Where(n => !_swept.Contains(n)).Take(MaxSweepsPerRound).ToList();
            if (never.Count == 0) break;
            foreach (var net in never)
            {
                lock (_swept) _swept.Add(net);
                var hosts = Enumerable.Range(1, 254).Select(h => IPv4Util.FromUInt(net | (uint)h)).ToList();
                await ProbeAsync(ctx, hosts, true, ct);
                var answered = _answered.Keys.Count(a => Net24(a) == net);
                if (verbose) ctx.Log($"Swept {IPv4Util.FromUInt(net)}/24: {answered} address(es) answered.");
            }
            CollectArpRanges(ctx);
        }
    }

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        var round = _round++;
        if (round % HuntEveryRounds != 0)
        {
            // Between hunts, ask again the hosts that answered before on
            // networks outside our own subnet.
            var fresh = _answered.Keys
                .Where(ip => !ctx.Adapter.IsInOwnSubnet(ip) && _seenNets.ContainsKey(Net24(ip)))
                .ToList();
            if (fresh.Count > 0)
                await ProbeAsync(ctx, fresh, fallback: true, ct);
        }
        else
        {
            lock (_swept) _swept.Clear();

            // Ask the common gateway addresses that are not in our own subnet.
            var targets = HuntTargets().Where(t => !ctx.Adapter.IsInOwnSubnet(t)).ToList();

            var before = _seenNets.Count;
            await ProbeAsync(ctx, targets, fallback: false, ct: ct);

            CollectArpRanges(ctx);
            var newNets = _seenNets.Count - before;
            if (round == 0)
            {
                ctx.Log($"Range hunt: asked {targets.Count} gateway addresses, {newNets} other range(s) answered.");

                foreach (var mac in ProxyMacs())
                    ctx.Log($"Range hunt: {mac} answers in many ranges (proxy ARP); ignoring those answers.");
            }
        }

        // Networks outside our subnet that the registry (proxy-ARP devices
        // excepted), the OS neighbour cache or the configured extra ranges name.
        CollectArpRanges(ctx);
        foreach (var d in ctx.Registry.Snapshot().Where(d => !d.IsProxyArp))
            foreach (var ip in d.AllIPv4)
                if (!ctx.Adapter.IsInOwnSubnet(ip)) _seenNets.TryAdd(Net24(ip), 0);

        try
        {
            foreach (var (ip, _) in OsArpCache.Read(ctx.Adapter.IfIndex))
                if (IPv4Util.IsUsableHost(ip) && !ctx.Adapter.IsInOwnSubnet(ip) && !IsLinkLocal(ip))
                    _seenNets.TryAdd(Net24(ip), 0);
        }
        catch { /* the next round reads the cache again */ }

        foreach (var spec in ctx.Brands.File.ExtraScanRanges)
            foreach (var net in ParseRange(spec, 20))
                _seenNets.TryAdd(net, 0);

        await SweepPendingAsync(ctx, verbose: round == 0, ct);
    }

    // - - -

    /// <summary>
    /// The built-in gateway defaults, in the same order a hunt asks them.
    /// </summary>
    internal static IEnumerable<IPAddress> HuntTargets()
    {
        for (int n = 0; n < 256; n++) { yield return IPAddress.Parse($"192.168.{n}.1"); yield return IPAddress.Parse($"192.168.{n}.2"); yield return IPAddress.Parse($"192.168.{n}.254"); }  // 192.168.x
        for (int n = 0; n < 256; n++) { yield return IPAddress.Parse($"10.0.{n}.1"); yield return IPAddress.Parse($"10.0.{n}.254"); }                                                    // 10.0.x
        for (int n = 1; n < 256; n++) { yield return IPAddress.Parse($"10.{n}.0.1"); }                                                                                                // 10.x.0
        for (int n = 16; n < 32; n++) { yield return IPAddress.Parse($"172.{n}.0.1"); yield return IPAddress.Parse($"172.{n}.1.1"); }                                   // 172.16-31
    }

    /// <summary>
    /// The /24 networks a range spec such as "172.29.0.0/20" covers. Prefixes
    /// shorter than maxPrefixBits are narrowed to it; a missing or longer
    /// prefix gives a single /24.
    /// </summary>
    internal static IEnumerable<uint> ParseRange(string text, int maxPrefixBits = 20)
    {
        var parts = text.Trim().Split('/');
        if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) yield break;
        int bits = parts.Length > 1 && int.TryParse(parts[1], out var pb) ? Math.Clamp(pb, maxPrefixBits, 24) : 24;
        uint mask = IPv4Util.MaskFromPrefix(Math.Min(bits, 24));
        uint start = IPv4Util.ToUInt(ip) & mask;
        int count = bits >= 24 ? 1 : 1 << (24 - bits);
        for (int i = 0; i < count; i++) yield return start + (uint)(i << 8);
    }

    /// <summary>
    /// An address on the given network to source the follow-up ARP from,
    /// telling the context which addresses are known to answer.
    /// </summary>
    private IPAddress? PickSender(ScanContext ctx, uint net)
        => ctx.SafeSenderFor(IPv4Util.FromUInt(net | 1), a => _answered.ContainsKey(a));

    internal static uint Net24(IPAddress ip) => IPv4Util.ToUInt(ip) & 0xFFFFFF00;

    private static bool IsLinkLocal(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        return bytes is { Length: >= 2 } && bytes[0] == 169 && bytes[1] == 254;
    }

    private async Task ProbeAsync(ScanContext ctx, List<IPAddress> targets, bool fallback, CancellationToken ct)
    {
        var asked = DateTime.Now;
        await Pacer.SendAsync(ctx, targets.Select(t => PacketBuilder.ArpRequest(ctx.OurMac, IPAddress.Any, t)), ct, MaxSweepsPerRound);
        await Task.Delay(800, ct);

        if (!fallback) return;

        // Targets that stayed silent get a second request, sourced from an
        // address on their own network.
        var silent = targets.Where(t => !_answered.TryGetValue(t, out var a) || a < asked).ToList();
        var probes = new List<byte[]>();
        foreach (var net in silent.GroupBy(Net24))
        {
            var sender = PickSender(ctx, net.Key);
            if (sender is null) continue; // nowhere safe to send from.
            probes.AddRange(net.Select(t => PacketBuilder.ArpRequest(ctx.OurMac, sender, t)));
        }
        await Pacer.SendAsync(ctx, probes, ct, MaxSweepsPerRound);
        await Task.Delay(1000, ct);
    }
}
