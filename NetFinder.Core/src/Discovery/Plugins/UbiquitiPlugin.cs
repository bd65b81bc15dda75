/*
 * Finds Ubiquiti devices by sending the discovery request to UDP port 10001 and turning the
 * replies into device observations. RunActiveAsync sends three rounds 1.5 s apart from one random
 * ephemeral source port. OnPacket accepts any UDP packet from port 10001 that UbiquitiParser can
 * read. It reports the first address with its full details and each further address as a bare
 * observation.
 */
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery.Parsers;

namespace NetFinder.Core.Discovery.Plugins;

// Sends the Ubiquiti discovery request both to the broadcast address and to
// the UniFi multicast group 233.89.188.1, port 10001, and reads the replies.
public sealed class UbiquitiPlugin : IDiscoveryPlugin
{
    public const ushort Port = 10001;
    private static readonly IPAddress UnifiMulticast = IPAddress.Parse("233.89.188.1");

    public string Name => "Ubiquiti";

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        var src = ctx.OurPrimaryIPv4;
        // The upper bound is exclusive, so ports run from 49152 to 65534.
        var srcPort = (ushort)Random.Shared.Next(49152, 65535);

        for (int i = 0; i < 3; i++)
        {
            ctx.Send(PacketBuilder.Udp4(ctx.OurMac, PacketBuilder.BroadcastMac,
                src, IPAddress.Broadcast, srcPort, Port, UbiquitiParser.DiscoveryRequest, ttl: 64));
            // A TTL of 1 keeps the multicast copy on the local link.
            ctx.Send(PacketBuilder.Udp4(ctx.OurMac, PacketBuilder.MulticastMacFor4(UnifiMulticast),
                src, UnifiMulticast, srcPort, Port, UbiquitiParser.DiscoveryRequest, ttl: 1));
            await Task.Delay(1500, ct);
        }
    }

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.Udp is null || p.UdpPayload is null) return;
        // Replies are matched on source port only, not on the chosen source port.
        if (p.Udp.SourcePort != Port) return;

        var info = UbiquitiParser.Parse(p.UdpPayload);
        if (info is null) return;

        // The MAC inside the payload is preferred, and the Ethernet source MAC is used when it is
        // missing.
        var mac = info.Mac ?? p.SourceMac;
        ctx.Report(new DeviceObservation
        {
            Mac = mac,
            Source = "Ubiquiti",
            Brand = "Ubiquiti",
            IPv4 = info.IPv4.FirstOrDefault() ?? p.IPv4?.SourceAddress,
            Name = info.Hostname,
            Model = info.Model ?? info.ModelShort,
            Firmware = info.Firmware,
            Detail = info.Essid is not null ? "SSID: " + info.Essid : null,
        });

        // Further addresses the device reports go against the same MAC.
        foreach (var ip in info.IPv4.Skip(1))
            ctx.Report(new DeviceObservation { Mac = mac, Source = "Ubiquiti", IPv4 = ip });
    }
}
