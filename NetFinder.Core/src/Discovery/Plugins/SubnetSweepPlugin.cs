using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Plugins;

// Populates the ARP table so other protocols have peers to reply to.
public sealed class SubnetSweepPlugin : IDiscoveryPlugin
{
    public string Name => "Subnet sweep";

    public void OnPacket(PacketContext p, ScanContext ctx) { }

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        var targets = new List<(IPAddress Target, IPAddress Src)>();
        foreach (var a in ctx.Adapter.IPv4)
            foreach (var t in Hosts(a, ctx.Options.MaxSweepHosts))
                if (!t.Equals(a.Address))
                    targets.Add((t, a.Address));
        if (targets.Count == 0) return;

        // Two passes: the second catches hosts that missed the first.
        for (int pass = 0; pass < 2; pass++)
        {
            // Every pass resends to every target, in the pacer's usual bursts.
            await Pacer.SendAsync(ctx, targets.Select(x => PacketBuilder.ArpRequest(ctx.OurMac, x.Src, x.Target)), ct, Pacer.BurstSize);
            await Task.Delay(1500, ct);
        }
    }

    internal static IEnumerable<IPAddress> Hosts(AdapterIPv4 a, int maxHosts)
    {
        int prefix = a.PrefixLength;
        long size = 1L << (32 - prefix);
        // Nothing to sweep for /31 or /32.
        if (prefix >= 31) yield break; // /31 point-to-point, /32 own

        // When usable hosts exceed the limit, the sweep falls back to the /24 around the adapter's
        // address, 254 hosts.
        if (size - 2 > maxHosts) prefix = 24; // probe own /24 rather than a huge range

        uint mask = IPv4Util.MaskFromPrefix(prefix);
        uint net = IPv4Util.ToUInt(a.Address) & mask;
        uint bcast = net | ~mask;
        // Starts after the network address and stops before broadcast, so both are excluded.
        for (uint h = net + 1; h < bcast; h++)
            yield return IPv4Util.FromUInt(h);
    }
}
