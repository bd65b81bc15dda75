/*
 * Broadcasts MNDP discovery requests and reads every MNDP message on UDP port 5678, reporting each
 * as a MikroTik device. Identity, address and version come from the parsed payload, with frame
 * headers as fallback.
 */
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery.Parsers;
using System.Net;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// MikroTik Neighbor Discovery (UDP/5678). Names RouterOS gear.
/// </summary>
public sealed class MndpPlugin : IDiscoveryPlugin
{
    public const ushort Port = 5678;

    public string Name => "MNDP";

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        // Three requests 1.5 s apart give slow devices more than one chance to answer.
        for (int i = 0; i < 3; i++)
        {
            ctx.Send(PacketBuilder.Udp4(ctx.OurMac, PacketBuilder.BroadcastMac,
                ctx.OurPrimaryIPv4, IPAddress.Broadcast,
                Port, Port, MndpParser.DiscoveryRequest));
            await Task.Delay(1500, ct);
        }
    }

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.Udp is null || p.UdpPayload is null) return;
        // Either port matching lets replies and unsolicited announcements through.
        if (p.Udp.SourcePort != Port && p.Udp.DestinationPort != Port) return;

        var info = MndpParser.Parse(p.UdpPayload);
        if (info is null) return;

        // Values from the payload win over the frame's; an unspecified IPv4 address is reported as
        // none.
        var mac = info.Mac ?? p.SourceMac;
        var ip = info.IPv4 ?? p.IPv4?.SourceAddress;

        ctx.Report(new DeviceObservation
        {
            Mac = mac,
            Source = "MNDP",
            Brand = "MikroTik",
            IPv4 = ip is null || ip.Equals(IPAddress.Any) ? null : ip,
            IPv6 = info.IPv6,
            Name = info.Identity,
            Model = info.Board ?? info.Platform,
            Firmware = info.Version,
            Detail = info.InterfaceName is null ? null : $"MNDP interface: {info.InterfaceName}",
        });
    }
}
