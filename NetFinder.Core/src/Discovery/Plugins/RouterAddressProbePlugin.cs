using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Some switches and routers have more than one address: the LAN-facing
/// one, others on trunk, management or guest networks. The neighbour
/// discovery protocols only report the address being seen now, so the rest
/// stay hidden.
///
/// While a device is being probed, any ARP reply from a MAC that
/// DeviceRegistry.AreSiblingMacs links to it is registered as an alias, and
/// the replying address is recorded for that device.
/// </summary>
// Two ways to find the other addresses. A quick sweep of a handful of likely
// addresses runs for each router-like device. A deep sweep of the configured
// ranges runs afterwards whenever deep sweep is on.
public sealed class RouterAddressProbePlugin : IDiscoveryPlugin
{
    // Sources that mark a device as a router or switch.
    private static readonly string[] RouterSources = { "MNDP", "Ubiquiti", "LLDP", "CDP", "Default IP" };

    public string Name => "Router address probe";

    /// <summary>
    /// Keyed by MAC string; holds every device ever queued, so a MAC is probed at most once per
    /// plugin instance and the count caps at MaxDevicesPerScan across all runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _queued = new();
    private readonly List<DeviceSnapshot> _queue = new();
    /// <summary>
    /// MACs whose ARP burst is in flight; OnPacket only attributes replies while a MAC is in here.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _probing = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<IPAddress, byte>> _found = new();
    private Task? _worker;

    private const int MaxDevicesPerScan = 16;

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        // Only ARP replies matter; requests from the device would also name its own addresses but
        // are not counted.
        if (p.Arp is null || p.Arp.Operation != PacketDotNet.ArpOperation.Response) return;

        var mac = p.Arp.SenderHardwareAddress.GetAddressBytes();
        var ip = p.Arp.SenderProtocolAddress;
        if (ip.Equals(IPAddress.Any)) return;

        // A reply from the device being probed, or from a sibling MAC, counts
        // for that device.
        foreach (var primary in _probing.Keys)
        {
            var a = MacUtil.Parse(primary);
            if (!DeviceRegistry.AreSiblingMacs(a, mac)) continue;
            // A reply from a sibling MAC is linked to the probed MAC; replies from the probed MAC
            // itself need no alias.
            if (!a.AsSpan().SequenceEqual(mac)) ctx.Registry.AddAlias(mac, a);
            _found.GetOrAdd(primary, _ => new()).TryAdd(ip, 0);
            ctx.Report(new DeviceObservation { Mac = a, IPv4 = ip, Source = "Router probe" });
            // Stops at the first matching probed device, so a MAC sibling to two probed devices is
            // credited to one only.
            return;
        }
    }

    // The first run waits a few seconds so that devices have time to report
    // themselves before the queue is filled.
    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        // The delay runs only before the worker exists, so later calls fill the queue at once.
        if (_worker is null) await Task.Delay(TimeSpan.FromSeconds(4), ct);

        foreach (var d in ctx.Registry.Snapshot().Where(d => IsRouterLike(d, ctx)))
        {
            // Checked before TryAdd, so once 16 MACs have ever been queued no new device is added.
            if (_queued.Count >= MaxDevicesPerScan) break;
            if (!_queued.TryAdd(d.Mac, 0)) continue;
            lock (_queue) _queue.Add(d);
        }

        // One worker for the plugin's lifetime; it keeps the first call's context and token.
        _worker ??= Task.Run(() => WorkAsync(ctx, ct), ct);
    }

    internal static bool IsRouterLike(DeviceSnapshot d, ScanContext ctx)
    {
        // Devices with a private MAC or proxy ARP are skipped before any other test.
        if (d.IsPrivateMac || d.IsProxyArp) return false;
        // The adapter's own gateways are skipped.
        if (d.AllIPv4.Any(ip => ctx.Adapter.Gateways.Any(g => g.Equals(ip)))) return false;

        if (d.Sources.Any(s => RouterSources.Contains(s))) return true;
        if (ctx.Brands.Find(d.Brand) is { DefaultIps.Count: > 0 }) return true;
        // A device with a known brand but no IPv4 yet also counts, since probing may find its
        // address.
        return d.IPv4 is null && d.Brand is not null;
    }

    private async Task WorkAsync(ScanContext ctx, CancellationToken ct)
    {
        var quickTargets = QuickTargets(ctx).ToList();
        // Each parsed range is taken as a /24 base and filled with hosts 1 to 254, so 2 ranges
        // give 508 targets before own-subnet addresses are removed.
        var deepTargets = ctx.Options.DeepSweep
            ? ctx.Brands.File.DeepScanRanges
                .SelectMany(r => RangeHuntPlugin.ParseRange(r))
                .Distinct()
                .SelectMany(net => Enumerable.Range(1, 254)
                    .Select(h => IPv4Util.FromUInt(net | (uint)h)))
                .Where(ip => !ctx.Adapter.IsInOwnSubnet(ip))
                .ToList()
            : new List<IPAddress>();
        var deepQueue = new List<DeviceSnapshot>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var d = TakeNext();
                if (d is null)
                {
                    // Quick probes always go first; a deep sweep starts only when no quick work is
                    // waiting.
                    if (deepQueue.Count == 0) { await Task.Delay(500, ct); continue; }
                    d = deepQueue[0];
                    deepQueue.RemoveAt(0);
                    await ProbeDeviceAsync(ctx, d, deepTargets, "deep sweep", ct);
                    continue;
                }
                await ProbeDeviceAsync(ctx, d, quickTargets, "quick", ct);
                // Queued for a deep sweep only after its quick sweep is done.
                if (deepTargets.Count > 0) deepQueue.Add(d);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ctx.Log($"Router address probe: {ex.Message}"); }
    }

    // MNDP or MikroTik devices first, then devices seen via Ubiquiti, LLDP
    // or CDP, then the rest.
    internal static int Priority(DeviceSnapshot d)
    {
        if (d.Sources.Contains("MNDP") || string.Equals(d.Brand, "MikroTik", StringComparison.OrdinalIgnoreCase)) return 0;
        if (d.Sources.Any(s => s is "Ubiquiti" or "LLDP" or "CDP")) return 1;
        return 2;
    }

    private DeviceSnapshot? TakeNext()
    {
        lock (_queue)
        {
            if (_queue.Count == 0) return null;
            // Stable sort, so devices with equal priority keep queue order.
            var d = _queue.OrderBy(Priority).First();
            _queue.Remove(d);
            return d;
        }
    }

    private async Task ProbeDeviceAsync(ScanContext ctx, DeviceSnapshot d, List<IPAddress> targets, string kind, CancellationToken ct)
    {
        var started = DateTime.Now;
        var label = $"{d.Mac} ({d.Brand ?? d.Vendor ?? "?"}{(string.IsNullOrEmpty(d.Model) ? "" : " " + d.Model)})";
        var known = d.AllIPv4.ToHashSet();
        _probing[d.Mac] = 0;
        try
        {
            // Burst, not rate-limited: ARP requests addressed to the device's
            // own MAC, one per target address it is not yet known at.
            foreach (var t in targets.Where(t => !known.Contains(t)))
            {
                ct.ThrowIfCancellationRequested();
                // Sent to the device's own MAC, not broadcast, so only that device (or its
                // siblings) should reply.
                ctx.Send(PacketBuilder.ArpRequest(ctx.OurMac, IPAddress.Any, t, d.MacBytes));
            }
            // Replies arriving after this second are still stored but not attributed, since the
            // MAC leaves _probing.
            await Task.Delay(1000, ct);
        }
        finally { _probing.TryRemove(d.Mac, out _); }

        // Addresses found in any earlier sweep are reported again, minus those the snapshot
        // already knew.
        var found = _found.TryGetValue(d.Mac, out var set)
            ? set.Keys.Where(ip => !known.Contains(ip)).ToList()
            : new List<IPAddress>();
        var secs = (DateTime.Now - started).TotalSeconds;
        ctx.Log(found.Count == 0
            ? $"Router probe ({kind}, {secs:0} s): {label}: no other addresses."
            : $"Router probe ({kind}, {secs:0} s): {label} also answers on {string.Join(", ", found.OrderBy(IPv4Util.SortKey))}.");
    }

    // The configured host octets in every 192.168.x.0/24 and 10.0.x.0/24,
    // leaving out the adapter's own subnets.
    internal static IEnumerable<IPAddress> QuickTargets(ScanContext ctx)
    {
        // Octets outside 1 to 254 are dropped, so network and broadcast hosts are never probed.
        var octets = ctx.Brands.File.RouterProbeHostOctets.Where(o => o is >= 1 and <= 254).Distinct().ToList();
        foreach (var prefix in new[] { "192.168", "10.0" })
        {
            // 2 prefixes × 256 subnets × each octet: three octets give up to 1536 targets.
            for (int n = 0; n < 256; n++)
            {
                foreach (var octet in octets)
                {
                    var ip = IPAddress.Parse($"{prefix}.{n}.{octet}");
                    if (!ctx.Adapter.IsInOwnSubnet(ip)) yield return ip;
                }
            }
        }
    }
}
