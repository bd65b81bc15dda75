using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery.Parsers;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// The feather-light plugin. It never transmits: it just staples names and
/// vendor details onto what the active scanners found. DHCP, mDNS, SSDP,
/// NetBIOS, ARP and other broadcast or multicast senders end up here.
/// </summary>
public sealed class PassiveListenerPlugin : IDiscoveryPlugin
{
    public string Name => "Passive";

    public Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        // Passive only: there is nothing to send.
        return Task.CompletedTask;
    }

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        // ARP frames carry no IPv4 header, so they are handled and returned before the IPv4 check
        // below.
        if (p.Arp is not null)
        {
            HandleArp(p.Arp, ctx);
            return;
        }

        // The handlers below dereference p.IPv4 with "!", which holds only because of this check.
        if (p.IPv4 is null) return;
        var source = p.IPv4.SourceAddress;

        if (p.Udp is not null && p.UdpPayload is { } payload)
        {
            var sport = p.Udp.SourcePort;
            var dport = p.Udp.DestinationPort;

            // Clients and servers swap ports 67 and 68 by direction, so either side matching
            // counts as DHCP.
            if (sport is 67 or 68 ||
                dport is 67 or 68)
            {
                HandleDhcp(p, payload, ctx);
                return;
            }

            // Queries and replies use the same well-known port on one side only, so both ports are
            // tested.
            if (sport == 5353 || dport == 5353) { HandleMdns(p, payload, ctx); return; }
            if (sport == 1900 || dport == 1900) { HandleSsdp(p, payload, ctx); return; }
            if (sport == 137 || dport == 137) { HandleNetBios(p, payload, ctx); return; }

            // Other one-off discovery chatter says nothing about who else shares the segment.
            if (sport == 5678 || dport == 5678 || sport == 10001 || dport == 10001) return;
        }

        // Anything else that reaches us while we listen: a host broadcasting or
        // multicasting on the segment is announcing itself whether it means to or not.
        if (IsBroadcastOrMulticast(p) && IPv4Util.IsUsableHost(source))
        {
            // Port 138 marks NetBIOS datagram traffic. Any other source is labelled plain
            // broadcast.
            ctx.Report(new DeviceObservation
            {
                Mac = p.SourceMac,
                IPv4 = source,
                Source = p.Udp is { } u && (u.SourcePort == 138 || u.DestinationPort == 138)
                    ? "NetBIOS" : "Broadcast",
            });
        }
    }

    private static bool IsBroadcastOrMulticast(PacketContext p) => MacUtil.IsMulticast(p.DestinationMac);

    private static void HandleArp(PacketDotNet.ArpPacket arp, ScanContext ctx)
    {
        var mac = arp.SenderHardwareAddress.GetAddressBytes();
        var ip = arp.SenderProtocolAddress;

        // ARP probes come from 0.0.0.0; that tells us who is asking, not where they are.
        if (ip.Equals(IPAddress.Any)) return;

        ctx.Report(new DeviceObservation { Mac = mac, IPv4 = ip, Source = "ARP" });
    }

    private static void HandleDhcp(PacketContext p, byte[] payload, ScanContext ctx)
    {
        var dhcp = DhcpParser.Parse(payload);
        if (dhcp is null) return;

        // Op 1 is a client request and op 2 a server reply. Any other value reports nothing.
        if (dhcp.Op == 1)
        {
            // A request: the device states its name and its class. Its MAC is
            // taken from the DHCP payload.
            var vendor = dhcp.VendorClass is null ? null : $"DHCP vendor class: {dhcp.VendorClass}";
            // A requested address is only what the client asks for, so it is marked confirmed only
            // when the client already holds one.
            ctx.Report(new DeviceObservation
            {
                Mac = dhcp.ClientMac,
                Source = "DHCP",
                IPv4 = dhcp.ClientIp ?? dhcp.RequestedIp,
                IPv4IsConfirmed = dhcp.ClientIp is not null,
                Name = dhcp.Hostname,
                Detail = vendor,
            });
            return;
        }

        if (dhcp.Op == 2)
        {
            // An offer or an ack: the sender is the router or server running DHCP.
            var serverIp = dhcp.ServerId ?? p.IPv4!.SourceAddress;
            // The server identifier option is preferred over the packet source address. The MAC is
            // always that of the frame's sender.
            ctx.Report(new DeviceObservation
            {
                Mac = p.SourceMac,
                IPv4 = serverIp,
                Source = "DHCP",
                Detail = "Runs a DHCP server",
            });

            // Only offers and acks fill in the assigned address, so a missing one means no client
            // report.
            if (dhcp.YourIp is not null)
            {
                ctx.Report(new DeviceObservation
                {
                    Mac = dhcp.ClientMac,
                    IPv4 = dhcp.YourIp,
                    IPv4IsConfirmed = dhcp.MessageType == 5, // ack, not offer
                    Source = "DHCP",
                });
            }
        }
    }

    private static void HandleMdns(PacketContext p, byte[] payload, ScanContext ctx)
    {
        var info = NameServiceParsers.ParseMdns(payload);
        // The sender is reported even when parsing fails, with name and model left null. A
        // friendly name wins over the hostname.
        ctx.Report(new DeviceObservation
        {
            Mac = p.SourceMac,
            IPv4 = p.IPv4!.SourceAddress,
            Source = "mDNS",
            Name = info?.FriendlyName ?? info?.Hostname,
            Model = info?.Model,
        });
    }

    private static void HandleSsdp(PacketContext p, byte[] payload, ScanContext ctx)
    {
        var info = NameServiceParsers.ParseSsdp(payload);
        // As with mDNS, a failed parse still records the sender.
        ctx.Report(new DeviceObservation
        {
            Mac = p.SourceMac,
            IPv4 = p.IPv4!.SourceAddress,
            Source = "SSDP",
            Detail = info?.Server is null ? null : $"SSDP server: {info.Server}",
        });
    }

    private static void HandleNetBios(PacketContext p, byte[] payload, ScanContext ctx)
    {
        ctx.Report(new DeviceObservation
        {
            Mac = p.SourceMac,
            IPv4 = p.IPv4!.SourceAddress,
            Source = "NetBIOS",
            Name = NameServiceParsers.ParseNetBiosRegistrationName(payload),
        });
    }

}
