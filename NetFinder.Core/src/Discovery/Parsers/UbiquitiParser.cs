using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>
/// Decoded contents of a Ubiquiti UBDP discovery response.
/// </summary>
/// <remarks>
/// Every field is nullable or may be empty: the responder TLVs are optional. Callers must
/// handle each independently rather than treating the whole record as all-or-nothing.
/// </remarks>
public sealed record UbiquitiInfo
{
    /// <summary>The device's base MAC (TLV 0x01, else the MAC part of TLV 0x02). Null if neither was present.</summary>
    public byte[]? Mac { get; init; }

    /// <summary>
    /// IPv4 addresses reported by the device (TLV 0x02). May be empty.
    /// </summary>
    public IReadOnlyList<IPAddress> IPv4 { get; init; } = Array.Empty<IPAddress>();

    /// <summary>Device hostname (TLV 0x0B).</summary>
    public string? Hostname { get; init; }

    /// <summary>
    /// Human-readable model (TLV 0x14).
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// Short model code (TLV 0x0C). When absent, <see cref="Model"/> is the only model-name source.
    /// </summary>
    public string? ModelShort { get; init; }

    /// <summary>Firmware version string (TLV 0x03).</summary>
    public string? Firmware { get; init; }

    /// <summary>ESSID (TLV 0x0D).</summary>
    public string? Essid { get; init; }
}

/// <summary>
/// Decoding for Ubiquiti's UBDP discovery protocol.
/// </summary>
/// <remarks>
/// UBDP is a TLV protocol (length-prefixed fields, not text per-line). Wire format:
/// <code>
///   byte 0       packet type (1 or 2)
///   byte 1       command
///   bytes 2-3    big-endian length of the TLV data
///   bytes 4..N   TLVs: byte type, big-endian uint16 length, N bytes of data
/// </code>
/// A discovery <i>request</i> is just the fixed <c>01 00 00 00</c> header with zero TLVs;
/// a <i>response</i> carries the TLVs. TLV 0x01 is the device's base MAC.
/// </remarks>
public static class UbiquitiParser
{
    /// <summary>The fixed 4-byte UBDP discovery request (version 1, command 0, zero length).</summary>
    public static readonly byte[] DiscoveryRequest = { 0x01, 0x00, 0x00, 0x00 };

    // Accepted values of the first byte.
    private const byte TypeRequest = 0x01;
    /// <summary>
    /// Requests carry no TLVs in practice but are still accepted; they then fail the zero-length or
    /// nothing-decoded checks.
    /// </summary>
    private const byte TypeResponse = 0x02;

    /// <summary>
    /// Decode a UBDP datagram. Returns null if the buffer is too short, isn't a recognised
    /// packet type, carries a zero length field, or decodes to nothing at all.
    /// </summary>
    public static UbiquitiInfo? Parse(ReadOnlySpan<byte> data)
    {
        // 4 bytes is the fixed header; anything shorter can't hold a valid packet at all.
        if (data.Length < 4) return null;

        // Rejects anything that isn't a UBDP packet at all.
        byte type = data[0];
        if (type != TypeRequest && type != TypeResponse) return null;

        // Zero-length packets carry no TLVs -- treat as undecodable rather than empty-success
        int totalLen = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        // The fixed DiscoveryRequest header has a zero length, so a probe echoed back returns null
        // here.
        if (totalLen == 0) return null;

        // Declared length follows the 4-byte header; clamp to the actual buffer size
        // so a lying (or corrupt) length field can't read past the end of the datagram
        int end = Math.Min(data.Length, 4 + totalLen);
        byte[]? mac = null;
        var v4 = new List<IPAddress>();
        string? host = null, modelShort = null, model = null, fw = null, ssid = null;

        int p = 4;
        // Each TLV needs at least 3 bytes of header: type and a 16-bit length.
        while (p + 3 <= end)
        {
            byte tlv = data[p];
            int dlen = BinaryPrimitives.ReadUInt16BigEndian(data[(p + 1)..]);
            p += 3;
            // One overrunning TLV stops the loop; TLVs already read are kept.
            if (p + dlen > end) break;          // TLV claims to extend past the clamped buffer
            var d = data.Slice(p, dlen);
            p += dlen;

            switch (tlv)
            {
                case 0x01:  // Base MAC: exactly 6 bytes when well-formed; anything else is ignored
                    // A later 0x01 overwrites an earlier one, and it always takes precedence over
                    // a MAC from 0x02.
                    if (dlen == 6) mac = d.ToArray();
                    break;
                case 0x02:  // MAC + IPv4. 10-byte payload is 6 bytes MAC followed by the
                            // 4-byte IPv4.
                    if (dlen == 10)
                    {
                        // Only take the MAC from this payload when none is known yet
                        if (mac is null) mac = d[..6].ToArray();
                        // Bytes 6 to 9 of the payload form the address in network order.
                        var ip = new IPAddress(d.Slice(6, 4));
                        // Avoid duplicates: multi-homed devices can repeat the same IPv4
                        // across multiple TLV 0x02 entries
                        if (!v4.Contains(ip)) v4.Add(ip);
                    }
                    break;
                // For repeated text TLVs the last one wins, unlike the first-wins rule for MAC
                // from 0x02.
                case 0x03: fw         = Text(d); break;     // firmware version
                case 0x0B: host       = Text(d); break;     // device hostname
                case 0x0C: modelShort = Text(d); break;     // short model code
                case 0x0D: ssid       = Text(d); break;     // ESSID
                case 0x14: model      = Text(d); break;     // full model
            }
        }

        // Model, firmware or ESSID alone is not enough to identify a device, so such packets give
        // null.
        if (mac is null && v4.Count == 0 && host is null) return null;

        // Put the link-local 169.254.x.x AutoIP entries last so the most useful IPv4
        // (a real DHCP address, if there is one) reads first.
        v4.Sort((a, b) => IsLinkLocal(a).CompareTo(IsLinkLocal(b)));

        return new UbiquitiInfo { Mac = mac, IPv4 = v4, Hostname = host, Model = model, ModelShort = modelShort, Firmware = fw, Essid = ssid };
    }

    /// <summary>
    /// Tests if an IP is an IPv4 link-local (169.254.x.x) address.
    /// </summary>
    /// <param name="ip">The IP to test</param>
    private static bool IsLinkLocal(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        // The length check keeps addresses with fewer than 2 bytes from being indexed.
        return b is { Length: >= 2 } && b[0] == 169 && b[1] == 254;
    }

    // Shared by TLV 0x03/0x0B/0x0C/0x0D/0x14: the UTF-8 text payload, trimmed of the
    // NUL-padding/trailing spaces these TLVs commonly carry. Null when nothing is left
    // after trimming.
    private static string? Text(ReadOnlySpan<byte> v)
    {
        // Trim drops NUL and space from both ends, not only trailing padding.
        var s = Encoding.UTF8.GetString(v).Trim('\0', ' ');
        return s.Length == 0 ? null : s;
    }
}
