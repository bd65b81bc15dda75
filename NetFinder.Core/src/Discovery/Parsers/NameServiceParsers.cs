using System;
using System.Buffers.Binary;
using System.Text;

namespace NetFinder.Core.Discovery.Parsers;

/// <summary>
/// Parsers for the DNS-SD / SSDP / name-service broadcast chatter that identifies devices on the LAN.
///
///   <list type="bullet">
///     <item><description><b>mDNS</b> — DNS responses whose A/AAAA owner names give the <c>hostname.local</c> and whose TXT records (<c>md=</c> / <c>model=</c> / <c>ty=</c> / <c>usb_mdl=</c>, <c>fn=</c> / <c>name=</c>) give model and friendly-name hints.</description></item>
///     <item><description><b>SSDP / UPnP</b> — HTTP-style <c>NOTIFY</c> / <c>HTTP/</c> messages with <c>Server</c>, <c>Location</c> and <c>NT</c> / <c>ST</c> headers.</description></item>
///     <item><description><b>NetBIOS Name Service</b> — registration and refresh packets carrying the device's 15-char name.</description></item>
///   </list>
/// </summary>
public static class NameServiceParsers
{
    /// <summary>Decode an mDNS DNS message. Returns the first resolved <c>.local</c> hostname plus any model and friendly name found in TXT records. Null if the datagram isn't a response or carries nothing useful.</summary>
    public static MdnsInfo? ParseMdns(ReadOnlySpan<byte> d)
    {
        // 12 bytes is the fixed DNS header; the four section counts read below end at byte 11.
        if (d.Length < 12) return null;

        // QR bit must be set (response). Queries don't help us.
        if ((d[2] & 0x80) == 0) return null;

        // Section counts are big-endian 16-bit fields at offsets 4, 6, 8 and 10 of the header.
        int qd = BinaryPrimitives.ReadUInt16BigEndian(d[4..]);
        int an = BinaryPrimitives.ReadUInt16BigEndian(d[6..]);
        int ns = BinaryPrimitives.ReadUInt16BigEndian(d[8..]);
        int ar = BinaryPrimitives.ReadUInt16BigEndian(d[10..]);

        int p = 12;
        try
        {
            // Skip question section.
            for (int i = 0; i < qd; i++) { ReadName(d, ref p); p += 4; }

            string? hostname = null;
            string? model = null;
            string? friendly = null;

            // Answer, authority and additional records are walked as one list, so a .local A
            // record or TXT pair counts in any section.
            for (int i = 0; i < an + ns + ar && p < d.Length; i++)
            {
                string rrname = ReadName(d, ref p);
                // Each record header after the name is 10 bytes: type, class, TTL and rdlength;
                // rdlength sits at offset 8.
                if (p + 10 > d.Length) break;
                int rrtype = BinaryPrimitives.ReadUInt16BigEndian(d[p..]);
                int rdlen = BinaryPrimitives.ReadUInt16BigEndian(d[(p + 8)..]);
                p += 10;
                // A record whose data runs past the datagram stops the walk, keeping whatever was
                // already found.
                if (p + rdlen > d.Length) break;
                var rdata = d.Slice(p, rdlen);
                p += rdlen;

                // A / AAAA whose owner name ends in .local tells us what the machine calls itself.
                if ((rrtype == 1 || rrtype == 28))
                {
                    // Only the first matching owner name is kept; later A/AAAA records still
                    // advance the position via continue.
                    if (hostname is null && rrname.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                    {
                        // Strip ".local" suffix, keep the bare hostname.
                        hostname = rrname[..^6];
                    }
                    continue;
                }

                // TXT records carry KEY=VALUE pairs, each prefixed with a one-byte length.
                if (rrtype == 16)
                {
                    // Each TXT string is one length byte followed by that many bytes, so "md=X" is
                    // sent as 04 'm' 'd' '=' 'X'.
                    int j = 0;

                    while (j < rdata.Length)
                    {
                        int n = rdata[j++];
                        // A string whose length overruns the rdata ends parsing of this TXT record
                        // only.
                        if (j + n > rdata.Length) break;
                        string kv = Encoding.UTF8.GetString(rdata.Slice(j, n));
                        j += n;

                        int eq = kv.IndexOf('=');
                        // eq == 0 means an empty key such as "=abc", which is skipped like a bare
                        // key.
                        if (eq <= 0) continue;   // bare key (no '=') isn't our concern

                        string key = kv[..eq].ToLowerInvariant();
                        string val = kv[(eq + 1)..].Trim();

                        if (val.Length == 0) continue;

                        // Model hints.
                        if (key is "md" or "model" or "ty" or "usb_mdl")
                        {
                            // First non-empty value of any model key wins, so record order decides
                            // between md, model, ty and usb_mdl.
                            model ??= val;
                            continue;
                        }

                        if (key is "fn" or "name") friendly ??= val;
                    }
                }
            }

            // A response with no hostname, model or friendly name is reported as null rather than
            // an empty record.
            if (hostname is null && model is null && friendly is null) return null;
            return new MdnsInfo { Hostname = hostname, Model = model, FriendlyName = friendly };
        }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Read a (possibly compressed) DNS name starting at <paramref name="pos"/>, advancing it past
    /// the name. Bounded pointer-chase guards against infinite loops on malformed messages.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> d, ref int pos)
    {
        var sb = new StringBuilder();
        int p = pos;
        bool jumped = false;
        int jumps = 0;
        while (true)
        {
            // Running off the end is reported by throwing, which ParseMdns turns into a null
            // result.
            if (p >= d.Length) throw new IndexOutOfRangeException();
            int len = d[p];
            if (len == 0) { p++; break; }
            // Top two bits set marks a compression pointer: a 14-bit offset from the start of the
            // message, e.g. C0 0C points to offset 12.
            if ((len & 0xC0) == 0xC0)
            {
                if (p + 1 >= d.Length) throw new IndexOutOfRangeException();
                int off = ((len & 0x3F) << 8) | d[p + 1];
                // The caller's position moves past only the first pointer (2 bytes); labels
                // reached after a jump never advance it.
                if (!jumped) pos = p + 2;
                jumped = true;
                p = off;
                // More than 20 pointers is treated as a loop, since pointers can point back at
                // each other.
                if (++jumps > 20) throw new IndexOutOfRangeException();
                continue;
            }
            p++;
            if (p + len > d.Length) throw new IndexOutOfRangeException();
            if (sb.Length > 0) sb.Append('.');
            sb.Append(Encoding.UTF8.GetString(d.Slice(p, len)));
            p += len;
        }
        // With no pointer, the caller resumes right after the terminating zero byte.
        if (!jumped) pos = p;
        return sb.ToString();
    }

    /// <summary>Decode an SSDP NOTIFY / HTTP message. Returns the first <c>SERVER</c> and <c>LOCATION</c> values plus the first NT-or-ST type. Null if not a parseable SSDP message.</summary>
    public static SsdpInfo? ParseSsdp(ReadOnlySpan<byte> d)
    {
        // Shorter than 10 bytes cannot hold even "NOTIFY" or "HTTP/" plus a header line.
        if (d.Length < 10) return null;

        // SSDP is plain ASCII.
        string text = Encoding.ASCII.GetString(d);

        // Only care about NOTIFY and HTTP responses. M-SEARCH queries don't carry device info.
        if (!text.StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase)
            && !text.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            return null;

        string? server = null;
        string? location = null;
        string? type = null;

        // HTTP headers are _supposed_ to be delineated with \r\n by the standard but
        // note that some devices send bare \n only so we handle both. We strip trailing '\r'
        // rather than splitting on "\r\n" to cope.
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            int eq = line.IndexOf(':');
            // Lines without a colon, or starting with one (the start line, blank lines), are
            // skipped.
            if (eq <= 0) continue;
            // Header names are compared upper-cased because SSDP peers vary in header casing.
            string k = line[..eq].Trim().ToUpperInvariant();
            string v = line[(eq + 1)..].Trim();

            switch (k)
            {
                // Repeated headers keep their first value only.
                case "SERVER":   server ??= v; break;
                case "LOCATION": location ??= v; break;
                // NOTIFY uses NT, HTTP ("M-SEARCH response") uses ST.
                case "NT":
                case "ST":       type ??= v; break;
            }
        }

        // A recognised start line always yields a record, even if all three fields stay null.
        return new SsdpInfo { Server = server, Location = location, Type = type };
    }

    /// <summary>
    /// Decode the NetBIOS name from a NetBIOS Name Service registration or refresh packet. Returns the
    /// 15-char trimmed name for workstation (0x00) and file server (0x20) names, and null for anything
    /// else (or malformed input).
    /// </summary>
    public static string? ParseNetBiosRegistrationName(ReadOnlySpan<byte> d)
    {
        // 12-byte header, then the 1-byte name length and the 32-char half-ASCII encoded name.
        if (d.Length < 46) return null;

        // Opcode is bits 3-6 of byte 2: 5 = registration, 8 / 9 = refresh.
        int opcode = (d[2] >> 3) & 0xF;
        // Queries and other operations do not announce the sender's own name, so they are dropped.
        if (opcode is not (5 or 8 or 9))
            return null;

        // The question name must be the 32-char half-ASCII form.
        if (d[12] != 0x20) return null;

        // Each original byte is two letters, high nibble then low, each added to 'A'; 32 letters
        // give 16 bytes.
        var half = d.Slice(13, 32);
        // Byte 16 of the decoded name is the suffix, the first 15 are the padded name.
        var raw = new char[16];
        for (int i = 0; i < 16; i++)
        {
            int hi = half[i * 2] - 'A';
            int lo = half[i * 2 + 1] - 'A';
            if (hi is < 0 or > 0xF || lo is < 0 or > 0xF) return null;   // not actually half-ASCII ('A'..'P')
            raw[i] = (char)((hi << 4) | lo);
        }

        // The suffix byte is the role id we care about. 0x00 workstation, 0x20 file server.
        char suffix = raw[15];

        // A space suffix is accepted alongside NUL, and a name that is all padding gives null.
        return suffix switch
        {
            // Names are 15 chars, padded with spaces. Trim before returning.
            '\0' or ' '
                => new string(raw, 0, 15).Trim() is { Length: > 0 } n ? n : null,
            _ => null
        };
    }
}
