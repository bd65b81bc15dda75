/*
 * Sends ICMPv6 echo requests to the all-nodes and all-routers multicast groups, then turns every
 * echo, router or neighbor discovery message it captures into a device observation keyed by source
 * MAC. Replies are read by OnPacket, which works the same whether the traffic answers our pings or
 * arrives unprompted.
 */
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using PacketDotNet;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Pings ff02::1 (all nodes) and ff02::2 (all routers), three times, and
/// reports the devices seen in echo and neighbor/router discovery traffic.
/// </summary>
public sealed class Ipv6SweepPlugin : IDiscoveryPlugin
{
    private static readonly IPAddress AllNodes = IPAddress.Parse("ff02::1");
    private static readonly IPAddress AllRouters = IPAddress.Parse("ff02::2");

    public string Name => "IPv6";

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        // Without a link-local address on the adapter, an EUI-64 link-local address is built from
        // our own MAC.
        var src = ctx.Adapter.IPv6LinkLocal ?? PacketBuilder.Eui64LinkLocal(ctx.OurMac);
        // Random.Next excludes its upper bound, so the id falls in 1..0xFFFE; the same id is used
        // for all three rounds.
        ushort id = (ushort)Random.Shared.Next(1, 0xFFFF);
        for (ushort seq = 1; seq <= 3; seq++)
        {
            ctx.Send(PacketBuilder.Icmp6Echo(ctx.OurMac, src, AllNodes, id, seq));
            ctx.Send(PacketBuilder.Icmp6Echo(ctx.OurMac, src, AllRouters, id, seq));
            await Task.Delay(1000, ct);
        }
    }

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.IcmpV6 is null || p.IPv6 is null) return;
        var src = p.IPv6.SourceAddress;
        // The unspecified address names no device, so the message is ignored.
        if (src.Equals(IPAddress.IPv6Any)) return;

        bool ra = p.IcmpV6.Type == IcmpV6Type.RouterAdvertisement;
        // Only these six ICMPv6 types mark a live host; any other type is dropped.
        if (p.IcmpV6.Type is IcmpV6Type.EchoRequest or IcmpV6Type.EchoReply
            or IcmpV6Type.RouterSolicitation or IcmpV6Type.RouterAdvertisement
            or IcmpV6Type.NeighborSolicitation or IcmpV6Type.NeighborAdvertisement)
        {
            ctx.Report(new DeviceObservation
            {
                Mac = p.SourceMac,
                IPv6 = new IPAddress(src.GetAddressBytes()), // strip zone index
                Source = "IPv6",
                Detail = ra ? "Sends IPv6 router advertisements" : null,
            });
        }
    }
}
