/*
 * Builds complete Ethernet frames as byte arrays ready to send: ARP who-has requests, IPv4/UDP
 * datagrams and ICMPv6 echo requests. Helpers map IPv4 and IPv6 multicast groups to Ethernet MACs
 * and derive an EUI-64 link-local address from a MAC. Each builder allocates a fresh zeroed array
 * of at least 60 bytes, so short frames are zero-padded to the Ethernet minimum, and fills header
 * fields at fixed offsets. The UDP and ICMPv6 builders run the shared one's-complement Checksum
 * while the checksum field is still zero, then write the result last.
 */
using System.Buffers.Binary;
using System.Net;

namespace NetFinder.Core.Capture;

/// <summary>
/// Hand-rolled probe frames. Npcap is used strictly as a packet pipe; every
/// probe is a byte[] this class built.
/// </summary>
public static class PacketBuilder
{
    /// <summary>
    /// 14-byte Ethernet header plus the 46-byte minimum payload; the adapter appends the 4-byte
    /// FCS.
    /// </summary>
    private const int MinFrame = 60;                 // minimum Ethernet frame without FCS
    public static readonly byte[] BroadcastMac = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    // -- ARP -----------------------------------------------------------------

    /// <summary>Broadcast ARP who-has.</summary>
    public static byte[] ArpRequest(byte[] ourMac, IPAddress senderIp, IPAddress target) =>
        ArpRequest(ourMac, senderIp, target, BroadcastMac);

    /// <summary>
    /// ARP who-has to an explicit Ethernet destination.
    /// </summary>
    public static byte[] ArpRequest(byte[] ourMac, IPAddress senderIp, IPAddress target, byte[] destinationMac)
    {
        // Layout: destination MAC 0–5, source MAC 6–11, type 12–13, then the 28-byte ARP body at
        // 14–41 and zero padding to 60. The target hardware address at ARP offset 18–23 stays
        // zero, and both IPs are expected as 4-byte IPv4 addresses.
        var frame = new byte[MinFrame];
        destinationMac.CopyTo(frame, 0);
        ourMac.CopyTo(frame, 6);
        frame[12] = 0x08; frame[13] = 0x06;                      // ARP

        var arp = frame.AsSpan(14);
        BinaryPrimitives.WriteUInt16BigEndian(arp, 1);           // Ethernet
        BinaryPrimitives.WriteUInt16BigEndian(arp[2..], 0x0800); // IPv4
        // Hardware address length 6 and protocol address length 4.
        arp[4] = 6; arp[5] = 4;
        BinaryPrimitives.WriteUInt16BigEndian(arp[6..], 1);      // who-has
        ourMac.CopyTo(arp[8..]);
        senderIp.GetAddressBytes().CopyTo(arp[14..]);
        target.GetAddressBytes().CopyTo(arp[24..]);
        return frame;
    }

    // -- UDP/IPv4 ------------------------------------------------------------

    /// <summary>Full Ethernet+IPv4+UDP frame with the IPv4 header and UDP
    /// checksums computed.</summary>
    public static byte[] Udp4(byte[] srcMac, byte[] dstMac, IPAddress srcIp, IPAddress dstIp,
                              ushort srcPort, ushort dstPort, ReadOnlySpan<byte> payload, byte ttl = 64)
    {
        int udpLen = 8 + payload.Length, ipLen = 20 + udpLen;
        // With an empty payload udpLen is 8 and ipLen 28, so 14 + 28 = 42 bytes is padded to 60;
        // the IPv4 total length of 28 tells the receiver where the padding starts.
        var frame = new byte[Math.Max(MinFrame, 14 + ipLen)];
        dstMac.CopyTo(frame, 0);
        srcMac.CopyTo(frame, 6);
        frame[12] = 0x08; frame[13] = 0x00;                      // IPv4

        var ip = frame.AsSpan(14, 20);
        ip[0] = 0x45;                                            // v4, IHL=5
        BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)ipLen);
        // The identification field is random, and the flags and fragment offset are left zero.
        BinaryPrimitives.WriteUInt16BigEndian(ip[4..], (ushort)Random.Shared.Next(0, 0x10000));
        ip[8] = ttl; ip[9] = 17;                                 // UDP
        srcIp.GetAddressBytes().CopyTo(ip[12..]);
        dstIp.GetAddressBytes().CopyTo(ip[16..]);
        // This is computed after every other header field is written, while bytes 10–11 are still
        // zero from allocation; computed earlier, it would not cover the addresses.
        BinaryPrimitives.WriteUInt16BigEndian(ip[10..], Checksum(ip));

        var udp = frame.AsSpan(34, udpLen);
        BinaryPrimitives.WriteUInt16BigEndian(udp, srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[2..], dstPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp[4..], (ushort)udpLen);
        payload.CopyTo(udp[8..]);

        // UDP checksum over pseudo-header + datagram (0 transmitted as 0xFFFF).
        var pseudo = new byte[12 + udpLen];
        // The pseudo-header is source IP, destination IP, a zero byte, protocol 17 and the UDP
        // length. The datagram is copied in while its checksum field is still zero.
        srcIp.GetAddressBytes().CopyTo(pseudo, 0);
        dstIp.GetAddressBytes().CopyTo(pseudo, 4);
        pseudo[9] = 17;
        BinaryPrimitives.WriteUInt16BigEndian(pseudo.AsSpan(10), (ushort)udpLen);
        udp.CopyTo(pseudo.AsSpan(12));
        var sum = Checksum(pseudo);
        // In one's-complement arithmetic 0xFFFF also means zero, and a zero field would tell the
        // receiver that no checksum was computed.
        BinaryPrimitives.WriteUInt16BigEndian(udp[6..], sum == 0 ? (ushort)0xFFFF : sum);
        return frame;
    }

    // -- ICMPv6 --------------------------------------------------------------

    public static byte[] Icmp6Echo(byte[] srcMac, IPAddress srcIp, IPAddress dstIp,
                                   ushort id, ushort seq)
    {
        // The 9-byte payload makes icmpLen 17 and the frame 14 + 40 + 17 = 71 bytes, above the
        // minimum, so there is no padding.
        var payload = "NetFinder"u8;
        int icmpLen = 8 + payload.Length;
        var frame = new byte[Math.Max(MinFrame, 14 + 40 + icmpLen)];
        // The Ethernet destination is always the 33:33 mapping of dstIp, whatever address dstIp
        // is.
        MulticastMacFor(dstIp).CopyTo(frame, 0);
        srcMac.CopyTo(frame, 6);
        frame[12] = 0x86; frame[13] = 0xDD;                      // IPv6

        var ip = frame.AsSpan(14, 40);
        ip[0] = 0x60;                                            // v6
        BinaryPrimitives.WriteUInt16BigEndian(ip[4..], (ushort)icmpLen);
        ip[6] = 58; ip[7] = 255;                                 // ICMPv6, hop limit 255
        srcIp.GetAddressBytes().CopyTo(ip[8..]);
        dstIp.GetAddressBytes().CopyTo(ip[24..]);

        var icmp = frame.AsSpan(54, icmpLen);
        icmp[0] = 128;                                           // echo request
        BinaryPrimitives.WriteUInt16BigEndian(icmp[4..], id);
        BinaryPrimitives.WriteUInt16BigEndian(icmp[6..], seq);
        payload.CopyTo(icmp[8..]);

        // The IPv6 pseudo-header is source 0–15, destination 16–31, a 32-bit length at 32–35,
        // three zero bytes and next-header 58 at 39.
        var pseudo = new byte[40 + icmpLen];                     // v6 pseudo-header
        srcIp.GetAddressBytes().CopyTo(pseudo, 0);
        dstIp.GetAddressBytes().CopyTo(pseudo, 16);
        BinaryPrimitives.WriteUInt32BigEndian(pseudo.AsSpan(32), (uint)icmpLen);
        pseudo[39] = 58;
        icmp.CopyTo(pseudo.AsSpan(40));
        // The ICMP checksum bytes 2–3 were still zero when the message was copied into the
        // pseudo-header.
        BinaryPrimitives.WriteUInt16BigEndian(icmp[2..], Checksum(pseudo));
        return frame;
    }

    /// <summary>IPv6 multicast MAC: 33:33 + last four bytes of the address.</summary>
    public static byte[] MulticastMacFor(IPAddress v6)
    {
        // For example, ff02::1 maps to 33:33:00:00:00:01.
        var b = v6.GetAddressBytes();
        return [0x33, 0x33, b[12], b[13], b[14], b[15]];
    }

    /// <summary>IPv4 multicast MAC: 01:00:5E + low 23 bits of the group
    /// address.</summary>
    public static byte[] MulticastMacFor4(IPAddress v4)
    {
        var b = v4.GetAddressBytes();
        return [0x01, 0x00, 0x5e, (byte)(b[1] & 0x7f), b[2], b[3]];
    }

    /// <summary>EUI-64-derived link-local: fe80::/64 + mac→eui64.</summary>
    public static IPAddress Eui64LinkLocal(byte[] mac) =>
        new([0xFE, 0x80, 0, 0, 0, 0, 0, 0,
             (byte)(mac[0] ^ 0x02), mac[1], mac[2], 0xFF, 0xFE, mac[3], mac[4], mac[5]]);

    // -- internals -----------------------------------------------------------

    public static ushort Checksum(ReadOnlySpan<byte> data)
    {
        // Sums big-endian 16-bit words, folds carries back into the low 16 bits and inverts the
        // result. For example, the words 0xFFFF and 0x0001 sum to 0x10000, fold to 0x0001, and
        // give 0xFFFE.
        uint sum = 0;
        int i = 0;
        for (; i + 1 < data.Length; i += 2)
            sum += (uint)(data[i] << 8 | data[i + 1]);
        // An odd final byte counts as the high byte of a word padded with zero.
        if (i < data.Length) sum += (uint)(data[i] << 8);
        while (sum >> 16 != 0) sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
