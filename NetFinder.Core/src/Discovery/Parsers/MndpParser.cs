using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>MikroTik Neighbor Discovery Protocol (UDP 5678): discovery request and response parsing.</summary>
public static class MndpParser
{
    /// <summary>
    /// The 4-byte request payload — sent to UDP 5678 so every RouterOS box on
    /// the segment answers with its TLV announcement.
    /// </summary>
    public static readonly byte[] DiscoveryRequest = new byte[4]; // 00 00 00 00

    /// <summary>
    /// Parses an MNDP packet (RouterOS version differences are absorbed by the
    /// TLV walk: unknown TLV types are skipped).
    /// </summary>
    public static MndpInfo? Parse(ReadOnlySpan<byte> data)
    {
        // 4-byte header plus at least one 4-byte TLV header.
        if (data.Length < 8) return null;
        byte[]? mac = null;
        string? identity = null, version = null, platform = null, board = null, soft = null, iface = null;
        IPAddress? ip4 = null, ip6 = null;
        TimeSpan? uptime = null;

        int i = 4; // skip the 4-byte packet header
        int count = 0;
        while (i + 4 <= data.Length)
        {
            int type = BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
            int len = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
            i += 4;
            // A zero-length TLV is fine because i always advances by 4. A truncated one ends the
            // walk.
            if (i + len > data.Length) break;
            var v = data.Slice(i, len);
            i += len;
            // Any well-formed TLV counts, including unknown types.
            count++;
            switch (type)
            {
                // When a length guard fails, no case matches and the TLV is skipped.
                case 0x01 when len == 6: mac = v.ToArray(); break;
                case 0x05: identity = Text(v); break;
                case 0x07: version = Text(v); break;
                case 0x08: platform = Text(v); break;
                // Little-endian, unlike the big-endian TLV headers. For example, bytes 10 00 00 00
                // give 16 seconds.
                case 0x0A when len == 4: uptime = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32LittleEndian(v)); break;
                case 0x0B: soft = Text(v); break;
                case 0x0C: board = Text(v); break;
                // The length guards ensure IPAddress gets exactly 16 or 4 bytes.
                case 0x0F when len == 16: ip6 = new IPAddress(v); break;
                case 0x10: iface = Text(v); break;
                case 0x11 when len == 4: ip4 = new IPAddress(v); break;
            }
        }

        // Require at least one meaningful TLV; malformed/garbage → reject to avoid phantom hits.
        return count == 0 || (mac is null && identity is null) ? null :
            new MndpInfo { Mac = mac, Identity = identity, Version = version, Platform = platform,
                           Board = board, SoftwareId = soft, InterfaceName = iface,
                           IPv4 = ip4, IPv6 = ip6, Uptime = uptime };
    }

    private static string? Text(ReadOnlySpan<byte> v)
    {
        // Trims only NUL and space, unlike the LLDP/CDP Text, which also trims CR and LF.
        var s = Encoding.UTF8.GetString(v).Trim('\0', ' ');
        return s.Length == 0 ? null : s;
    }
}
