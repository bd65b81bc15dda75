using System.Buffers.Binary;
using System.Net;
using System.Text;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>
/// LLDP and CDP frame parsing (IEEE 802.1AB / Cisco CDPv2 over SNAP).
/// Both protocols never cross routers, which makes the neighbor they describe
/// a direct L2 adjacency — the cheapest possible "who is this device" signal.
/// </summary>
public static class LinkLayerDiscoveryParser
{
    /// <summary>The fixed multicast destination of CDP announcements.</summary>
    public static readonly byte[] CdpMulticast = { 0x01, 0x00, 0x0c, 0xcc, 0xcc, 0xcc };

    /// <summary>
    /// LLDP: EtherType 88CC immediately follows the two MAC's. TLVs are 2-byte
    /// headers packed 7 bits of type / 9 bits of length; we walk to the
    /// zero-length End-Of-LLDPDU terminator.
    /// </summary>
    public static NeighborInfo? ParseLldp(ReadOnlySpan<byte> frame)
    {
        // Needs the 14-byte Ethernet header plus one TLV header. The EtherType is read at bytes
        // 12–13, so a VLAN-tagged frame is rejected.
        if (frame.Length < 16 || frame[12] != 0x88 || frame[13] != 0xCC) return null;

        int i = 14;
        string? name = null, desc = null, port = null;
        byte[]? chassis = null;
        IPAddress? mgmt = null;
        while (i + 2 <= frame.Length)
        {
            var hdr = BinaryPrimitives.ReadUInt16BigEndian(frame[i..]);
            // Top 7 bits are the type and low 9 bits the length. For example, 0x0A05 gives type 5
            // and length 5.
            int type = hdr >> 9, len = hdr & 0x1FF;
            i += 2;
            // Type 0 is End-Of-LLDPDU. A TLV running past the frame also stops the walk, and the
            // fields gathered so far are kept.
            if (type == 0 || i + len > frame.Length) break;

            var v = frame.Slice(i, len);
            i += len;
            switch (type)
            {
                case 1:
                    // Chassis-ID subtype 4 = MAC; anything else (PDU-assigned strings)
                    // doesn't name a device, so it's left for other signals.
                    if (len == 7 && v[0] == 4) chassis = v[1..].ToArray();
                    break;
                case 2: // Port-ID: subtype byte + payload.
                    // Subtype 3 with 6 bytes is a MAC and is shown as one. Any other subtype is
                    // decoded as text. A bare subtype byte leaves the port null.
                    if (len > 1) port = v[0] == 3 && len == 7 ? MacUtil.Format(v[1..]) : Text(v[1..]);
                    break;
                case 5: name = Text(v); break;
                case 6: desc = Text(v); break;
                case 8: // Management-Address
                    // v[0] is the address-string length (5 = subtype byte + 4 address bytes) and
                    // v[1] = 1 means IPv4. len >= 6 keeps Slice(2, 4) in range. Only the first
                    // IPv4 is kept.
                    if (len >= 6 && v[0] == 5 && v[1] == 1 && mgmt is null)
                        mgmt = new IPAddress(v.Slice(2, 4));
                    break;
            }
        }
        // A port or management address alone doesn't make a record.
        return name is null && desc is null && chassis is null
            ? null : new NeighborInfo { Protocol = "LLDP", SystemName = name, Description = desc, PortId = port, ChassisMac = chassis, ManagementIPv4 = mgmt };
    }

    /// <summary>
    /// CDP: the 0xAAAA SNAP header identifies it; the Address TLV (or the CDPv2
    /// Management-Addresses TLV) carries the management IPv4, which may be null
    /// when neither holds one.
    /// </summary>
    public static NeighborInfo? ParseCdp(ReadOnlySpan<byte> frame)
    {
        // 26 = 14 Ethernet + 3 LLC (AA AA 03) + 3 OUI + 2 PID 0x2000 + 4 CDP header (version, TTL,
        // checksum). The OUI bytes are not checked.
        if (frame.Length < 26 || !frame[..6].SequenceEqual(CdpMulticast)) return null;
        if (frame[14] != 0xAA || frame[15] != 0xAA || frame[16] != 0x03 ||
            frame[20] != 0x20 || frame[21] != 0x00) return null;

        int i = 26;
        string? devId = null, platform = null, port = null, version = null;
        IPAddress? mgmt = null;
        while (i + 4 <= frame.Length)
        {
            int type = BinaryPrimitives.ReadUInt16BigEndian(frame[i..]);
            int len = BinaryPrimitives.ReadUInt16BigEndian(frame[(i + 2)..]);
            // The length includes the 4-byte TLV header. A length below 4 would give a negative
            // slice, and 0 would never advance i.
            if (len < 4 || i + len > frame.Length) break;

            var v = frame.Slice(i + 4, len - 4);
            i += len;
            switch (type)
            {
                case 0x0001: devId = Text(v); break;
                // ??= keeps whichever address TLV appears first in the frame.
                case 0x0002: mgmt ??= FirstCdpIPv4(v); break;
                case 0x0003: port = Text(v); break;
                // Only the first line of the multi-line version text is kept.
                case 0x0005: version = Text(v)?.Split('\n')[0].Trim(); break;
                case 0x0006: platform = Text(v); break;
                case 0x0016: mgmt ??= FirstCdpIPv4(v); break; // Management-Addresses TLV (CDPv2)
            }
        }
        return devId is null && platform is null
            ? null : new NeighborInfo { Protocol = "CDP", SystemName = devId, Description = version, Platform = platform, PortId = port, ManagementIPv4 = mgmt };
    }

    /// <summary>CDP address list: uint32 count, then {ptype,plen,proto,len16,address} per entry.</summary>
    private static IPAddress? FirstCdpIPv4(ReadOnlySpan<byte> v)
    {
        if (v.Length < 4) return null;
        // A count of 2^31 or more casts negative, so the loop never runs.
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(v);
        int j = 4;
        for (int n = 0; n < count && j + 2 <= v.Length; n++)
        {
            int ptype = v[j], plen = v[j + 1];
            j += 2;
            // The protocol bytes plus the 2-byte address length must fit before reading them.
            if (j + plen + 2 > v.Length) break;
            bool isIp = ptype == 0x01 && plen == 1 && v[j] == 0xCC; // NLPID 0xCC = IP proto id
            j += plen;
            int alen = BinaryPrimitives.ReadUInt16BigEndian(v[j..]);
            j += 2;
            if (j + alen > v.Length) break;
            // Non-IP entries and IP entries whose address isn't 4 bytes are skipped.
            if (isIp && alen == 4) return new IPAddress(v.Slice(j, 4));
            j += alen;
        }
        return null;
    }

    private static string? Text(ReadOnlySpan<byte> v)
    {
        // Empty or blank TLVs become null, so they don't count toward the record-presence checks.
        var s = Encoding.UTF8.GetString(v).Trim('\0', ' ', '\r', '\n');
        return s.Length == 0 ? null : s;
    }
}
