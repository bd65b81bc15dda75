/*
 * Parses a UDP payload as a BOOTP/DHCP message into a DhcpInfo record. It returns null unless the
 * payload is at least 240 bytes, has the magic cookie at offset 236, and declares Ethernet with
 * 6-byte hardware addresses. Fixed header fields are read at fixed offsets. The options after the
 * cookie are walked as code, length and value triples, and only five option codes are kept.
 */
using System.Net;

namespace NetFinder.Core.Discovery.Parsers;

// BOOTP/DHCP payload as carried inside UDP. Header is 236 bytes, then the
// magic cookie, then TLV options.
public sealed record DhcpInfo
{
    public byte Op { get; init; }
    public byte MessageType { get; init; } // option 53; 0 if absent
    public required byte[] ClientMac { get; init; }
    public IPAddress? ClientIp { get; init; }   // ciaddr
    public IPAddress? YourIp { get; init; }     // yiaddr
    public IPAddress? RequestedIp { get; init; } // option 50
    public IPAddress? ServerId { get; init; }    // option 54
    public string? Hostname { get; init; }
    public string? VendorClass { get; init; }

    /// <summary>
    /// Values 1 to 8 map to names, and anything else gives "?", including 0 when option 53 was
    /// absent.
    /// </summary>
    public string MessageTypeName => MessageType switch
    {
        1 => "Discover",
        2 => "Offer",
        3 => "Request",
        4 => "Decline",
        5 => "Ack",
        6 => "Nak",
        7 => "Release",
        8 => "Inform",
        _ => "?",
    };
}

public static class DhcpParser
{
    public static DhcpInfo? Parse(ReadOnlySpan<byte> d)
    {
        if (d.Length < 240) return null;
        if (d[236] != 99 || d[237] != 130 || d[238] != 83 || d[239] != 99) return null; // magic cookie
        if (d[1] != 1 || d[2] != 6) return null; // htype=Ethernet, hlen=6

        byte msgType = 0;
        IPAddress? reqIp = null, serverId = null;
        string? host = null, vendor = null;

        int o = 240;
        // A truncated option ends the walk, but options already read are still returned. For
        // example, at o=300 with len=10 and a 305-byte payload, 310 > 305 stops the loop.
        while (o < d.Length)
        {
            byte code = d[o++];
            // Pad is a single byte with no length field.
            if (code == 0) continue;     // pad
            if (code == 255) break;      // end
            if (o >= d.Length) break;
            int len = d[o++];
            if (o + len > d.Length) break;
            var v = d.Slice(o, len);
            o += len;

            switch (code)
            {
                // An option with an unexpected length is skipped. If an option repeats, the last
                // copy wins.
                case 53: if (len == 1) msgType = v[0]; break;
                case 50: if (len == 4) reqIp = new IPAddress(v); break;
                case 54: if (len == 4) serverId = new IPAddress(v); break;
                case 12: host = Text(v); break;
                case 60: vendor = Text(v); break;
            }
        }

        return new DhcpInfo
        {
            Op = d[0],
            MessageType = msgType,
            ClientMac = d.Slice(28, 6).ToArray(),
            ClientIp = NonZero(d.Slice(12, 4)),
            YourIp = NonZero(d.Slice(16, 4)),
            RequestedIp = reqIp,
            ServerId = serverId,
            Hostname = host,
            VendorClass = vendor,
        };
    }

    /// <summary>
    /// An all-zero address counts as absent.
    /// </summary>
    private static IPAddress? NonZero(ReadOnlySpan<byte> v)
        => v[0] == 0 && v[1] == 0 && v[2] == 0 && v[3] == 0 ? null : new IPAddress(v);

    private static string? Text(ReadOnlySpan<byte> v)
    {
        // NUL and space padding is trimmed, and a result that ends up empty becomes null.
        var s = System.Text.Encoding.ASCII.GetString(v).Trim('\0', ' ');
        return s.Length > 0 ? s : null;
    }
}
