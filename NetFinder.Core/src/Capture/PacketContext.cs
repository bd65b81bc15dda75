using System.Buffers.Binary;
using System.Net;
using PacketDotNet;

namespace NetFinder.Core.Capture;

/// <summary>
/// One captured frame, parsed once into the layers discovery actually
/// cares about. Every accessor is nullable: a malformed or unfamiliar frame
/// must degrade to "nothing learned", never to an exception inside the
/// capture stream.
/// </summary>
public sealed class PacketContext
{
    public byte[] Data { get; }
    public DateTime Time { get; }

    public EthernetPacket? Ethernet { get; }
    public ArpPacket? Arp { get; }
    public IPv4Packet? IPv4 { get; }
    public IPv6Packet? IPv6 { get; }
    public UdpPacket? Udp { get; }
    public IcmpV6Packet? IcmpV6 { get; }

    // MAC as raw bytes.
    public byte[] SourceMac { get; } = [];
    public byte[] DestinationMac { get; } = [];

    public PacketContext(byte[] data, DateTime time)
    {
        Data = data;
        Time = time;
        if (data.Length < 14)
            return;

        // The MACs are sliced straight from the raw bytes, so they are set even when parsing fails
        // below.
        DestinationMac = data[..6];
        SourceMac = data[6..12];
        try
        {
            var packet = Packet.ParsePacket(LinkLayers.Ethernet, data);
            // Parsing can give back a non-Ethernet root, so Extract is the fallback.
            Ethernet = packet as EthernetPacket ?? packet.Extract<EthernetPacket>();
            Arp = packet.Extract<ArpPacket>();
            IPv4 = packet.Extract<IPv4Packet>();
            IPv6 = packet.Extract<IPv6Packet>();
            Udp = packet.Extract<UdpPacket>();
            IcmpV6 = packet.Extract<IcmpV6Packet>();
        }
        catch { /* truncated / exotic frame — keep whatever extracted */ }
    }

    /// <summary>
    /// IPv4 wins when both layers are present.
    /// </summary>
    public IPAddress? SourceIp => IPv4?.SourceAddress ?? IPv6?.SourceAddress;
    public IPAddress? DestinationIp => IPv4?.DestinationAddress ?? IPv6?.DestinationAddress;

    /// <summary>EtherType (or 802.3 length) from the Ethernet header.</summary>
    public ushort EtherTypeOrLength =>
        Data.Length < 14 ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(12, 2));

    /// <summary>
    /// PacketDotNet parses ports 67/68 into a DhcpV4Packet, which leaves PayloadData empty; the
    /// payload is then that packet's bytes.
    /// </summary>
    public byte[]? UdpPayload => Udp?.PayloadData ?? Udp?.PayloadPacket?.Bytes;
}
