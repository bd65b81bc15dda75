/*
 * Feeds hand-built Ethernet frames to each discovery plugin and reads what lands in the registry.
 * Feed runs every frame through a plugin's OnPacket with a fresh registry and scan context, so
 * each test sees only the devices its own frames produced. Udp wraps payloads in IPv4/UDP frames
 * from DeviceMac, and the TLV loops lay out protocol records byte by byte. Most tests also send a
 * frame that should teach nothing, such as our own echoed request. The deep-sweep test instead
 * runs the router probe's active phase and counts the frames it sends.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery;
using NetFinder.Core.Discovery.Plugins;

namespace NetFinder.Tests;

/// <summary>Crafted frames through the plugins and their parsers into the registry.</summary>
public class DiscoveryTests
{
    /// <summary>
    /// Source MAC of every frame Udp builds, and the device most tests expect to find.
    /// </summary>
    private static readonly byte[] DeviceMac = TestKit.Mac("4c:5e:0c:aa:bb:cc");

    private static IReadOnlyList<DeviceSnapshot> Feed(IDiscoveryPlugin plugin, params byte[][] frames)
    {
        var registry = TestKit.Registry();
        ScanContext ctx = TestKit.Context(registry);
        foreach (byte[] f in frames) plugin.OnPacket(TestKit.Packet(f), ctx);
        return registry.Snapshot();
    }

    /// <summary>
    /// Without dstMac the frame goes to the broadcast MAC; unicast tests pass the receiver's MAC.
    /// </summary>
    private static byte[] Udp(string srcIp, string dstIp, ushort srcPort, ushort dstPort, byte[] payload, byte[]? dstMac = null) =>
        PacketBuilder.Udp4(DeviceMac, dstMac ?? PacketBuilder.BroadcastMac, IPAddress.Parse(srcIp), IPAddress.Parse(dstIp),
            srcPort, dstPort, payload);

    /// <summary>Type-length-value records with a 16-bit type and a 16-bit length (MNDP).</summary>
    private static byte[] Tlv16(params (ushort Type, byte[] Value)[] tlvs)
    {
        var d = new List<byte>();
        foreach (var (type, value) in tlvs)
        {
            // Both fields are big-endian. For example, type 0x11 with a 4-byte value is written 00
            // 11 00 04 followed by the value.
            d.AddRange([(byte)(type >> 8), (byte)type, (byte)(value.Length >> 8), (byte)value.Length]);
            d.AddRange(value);
        }
        return d.ToArray();
    }

    private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void MndpAnnouncementNamesAMikroTik()
    {
        // Four header bytes come before the TLVs. The assertions below read type 0x05 as the name,
        // 0x07 as firmware, 0x0C as model, 0x10 as the interface and 0x11 as the IPv4 address.
        byte[] payload = [0, 0, 0, 0, .. Tlv16((0x01, DeviceMac), (0x05, Text("core-router")), (0x07, Text("7.16")),
            (0x0C, Text("RB5009")), (0x10, Text("ether1")), (0x11, [192, 168, 88, 1]))];

        var d = Assert.Single(Feed(new MndpPlugin(), Udp("192.168.88.1", "255.255.255.255", MndpPlugin.Port, MndpPlugin.Port, payload)));
        Assert.Equal("4c:5e:0c:aa:bb:cc", d.Mac);
        Assert.Equal(IPAddress.Parse("192.168.88.1"), d.IPv4);
        Assert.Equal("MikroTik", d.Brand);
        Assert.Equal("core-router", d.Name);
        Assert.Equal("RB5009", d.Model);
        Assert.Equal("7.16", d.Firmware);
        Assert.Contains("MNDP interface: ether1", d.Details);

        // Our own 4-byte request, echoed by the network, names nothing.
        Assert.Empty(Feed(new MndpPlugin(), Udp("10.99.0.2", "255.255.255.255", MndpPlugin.Port, MndpPlugin.Port, new byte[4])));
    }

    [Fact]
    public void LldpAndCdpNameTheSwitches()
    {
        // LLDP goes to the 01:80:c2:00:00:0e multicast address with EtherType 0x88cc.
        var lldp = new List<byte> { 0x01, 0x80, 0xc2, 0, 0, 0x0e };
        lldp.AddRange(DeviceMac);
        lldp.AddRange([0x88, 0xcc]);
        byte[] chassis = TestKit.Mac("4c:5e:0c:00:00:01");
        // Each LLDP TLV header packs a 7-bit type and a 9-bit length into two big-endian bytes.
        // For type 5 "sw-core", 5<<9|7 gives 0x0A07. Type 1 carries the chassis ID as a MAC
        // (subtype 4), type 2 the port name (subtype 5), and type 8 a management address: length
        // 5, family 1 (IPv4), 10.99.0.3.
        foreach (var (type, value) in new (int, byte[])[]
                 { (1, [4, .. chassis]), (2, [5, .. Text("port 7")]), (5, Text("sw-core")),
                   (6, Text("JetStream 24-Port")), (8, [5, 1, 10, 99, 0, 3, 2, 0, 0, 0, 0, 0]) })
            lldp.AddRange([(byte)((type << 9 | value.Length) >> 8), (byte)(type << 9 | value.Length), .. value]);
        // A type-0, length-0 TLV ends the LLDPDU.
        lldp.AddRange([0, 0]);

        var devices = Feed(new LldpCdpPlugin(), lldp.ToArray()).ToDictionary(d => d.Mac);
        var sw = devices["4c:5e:0c:aa:bb:cc"];
        Assert.Equal(("sw-core", "JetStream 24-Port", IPAddress.Parse("10.99.0.3")), (sw.Name, sw.Model, sw.IPv4));
        Assert.Contains("LLDP port: port 7", sw.Details);
        // The chassis MAC becomes a second device carrying the same system name.
        Assert.Equal("sw-core", devices["4c:5e:0c:00:00:01"].Name);

        // CDP TLVs: 1 device ID, 2 addresses, 3 port, 5 software version, 6 platform. The address
        // list holds one entry: protocol type 1, length 1, protocol 0xCC (IP), address length 4,
        // then 10.99.0.4.
        var tlvs = Tlv16((1, Text("sw2.lab")), (2, [0, 0, 0, 1, 1, 1, 0xCC, 0, 4, 10, 99, 0, 4]), (3, Text("Gi0/1")),
            (5, Text("Cisco IOS Software, C2960X\nTechnical Support")), (6, Text("cisco WS-C2960X")));
        // CDP counts the 4-byte TLV header in each length.
        for (int i = 0; i < tlvs.Length;)
        {
            // For "sw2.lab" the length goes from 7 to 11, and i then steps 11 bytes to the next
            // header.
            int len = BinaryPrimitives.ReadUInt16BigEndian(tlvs.AsSpan(i + 2)) + 4;
            BinaryPrimitives.WriteUInt16BigEndian(tlvs.AsSpan(i + 2), (ushort)len);
            i += len;
        }
        // An LLC/SNAP header (AA AA 03, OUI 00 00 0C, protocol 0x2000), followed by CDP version 2,
        // a TTL of 180 and a zero checksum.
        byte[] llc = [0xAA, 0xAA, 0x03, 0, 0, 0x0C, 0x20, 0x00, 2, 180, 0, 0, .. tlvs];
        // An 802.3 frame to the CDP multicast address. The two bytes after the source MAC are the
        // LLC length, not an EtherType.
        byte[] cdp = [0x01, 0x00, 0x0c, 0xcc, 0xcc, 0xcc, .. DeviceMac, (byte)(llc.Length >> 8), (byte)llc.Length, .. llc];

        var c = Assert.Single(Feed(new LldpCdpPlugin(), cdp));
        // The firmware keeps only the software version's first line, cut at the newline.
        Assert.Equal(("sw2.lab", "cisco WS-C2960X", "Cisco IOS Software, C2960X"), (c.Name, c.Model, c.Firmware));
        Assert.Equal(IPAddress.Parse("10.99.0.4"), c.IPv4);
        Assert.Contains("CDP port: Gi0/1", c.Details);
    }

    [Fact]
    public void DhcpServerAndItsAckedClientAreLearned()
    {
        byte[] client = TestKit.Mac("00:00:5e:00:53:42");
        // One server reply teaches two devices: the sender, as a DHCP server, and the client, at
        // the address given to it.
        var devices = Feed(new PassiveListenerPlugin(),
            Udp("10.99.0.1", "255.255.255.255", 67, 68, TestKit.Dhcp(2, client, 5, yourIp: "10.99.0.42", serverId: "10.99.0.1")))
            .ToDictionary(d => d.Mac);

        Assert.Equal(IPAddress.Parse("10.99.0.1"), devices["4c:5e:0c:aa:bb:cc"].IPv4);
        Assert.Contains("Runs a DHCP server", devices["4c:5e:0c:aa:bb:cc"].Details);
        Assert.Equal(IPAddress.Parse("10.99.0.42"), devices["00:00:5e:00:53:42"].IPv4);

        // No magic cookie: not DHCP, and nothing is learned from it.
        byte[] broken = TestKit.Dhcp(2, client, 5, yourIp: "10.99.0.42");
        // Offset 236 starts the DHCP magic cookie, right after the fixed BOOTP fields. Zeroing its
        // first byte breaks it.
        broken[236] = 0;
        // Empty means not even the sending server is recorded from such a frame.
        Assert.Empty(Feed(new PassiveListenerPlugin(), Udp("10.99.0.1", "10.99.0.42", 67, 68, broken, client)));
    }

    [Fact]
    public void NameServicesGiveNamesModelsAndServers()
    {
        byte[] mdnsMac = PacketBuilder.MulticastMacFor4(IPAddress.Parse("224.0.0.251"));
        // DNS header: flags 0x8400 (response, authoritative), zero questions, two answers. Next
        // comes an A record for printer.local with class 0x8001 (cache-flush bit), TTL 120 and
        // address 10.99.0.5. Last is a TXT record named by pointer 0xC00C back to offset 12. Its
        // data length 34 is 1+15 plus 1+17 for the two strings.
        byte[] mdns = [0, 0, 0x84, 0, 0, 0, 0, 2, 0, 0, 0, 0,
            7, .. Text("printer"), 5, .. Text("local"), 0, 0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 10, 99, 0, 5,
            0xC0, 12, 0, 16, 0x80, 1, 0, 0, 0, 120, 0, 34, 15, .. Text("md=LaserJet 400"), 17, .. Text("fn=Office printer")];
        var named = Assert.Single(Feed(new PassiveListenerPlugin(), Udp("10.99.0.5", "224.0.0.251", 5353, 5353, mdns, mdnsMac)));
        // fn= gives the name and md= the model.
        Assert.Equal(("Office printer", "LaserJet 400"), (named.Name, named.Model));
        Assert.Contains("mDNS", named.Sources);

        // A query (no response bit) names nothing, but the sender is still seen.
        byte[] query = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, .. Text("printer"), 5, .. Text("local"), 0, 0, 1, 0, 1];
        Assert.Null(Assert.Single(Feed(new PassiveListenerPlugin(), Udp("10.99.0.5", "224.0.0.251", 5353, 5353, query, mdnsMac))).Name);

        // The message mixes CRLF with a bare LF and uses a lowercase header name; the Server value
        // is still expected in the details.
        byte[] ssdp = Text("NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\nNT: upnp:rootdevice\r\nserver: Linux UPnP/1.0 Router/2.1\r\n\r\n");
        var upnp = Assert.Single(Feed(new PassiveListenerPlugin(), Udp("10.99.0.1", "239.255.255.250", 1900, 1900, ssdp)));
        Assert.Contains("SSDP server: Linux UPnP/1.0 Router/2.1", upnp.Details);

        // NetBIOS name service header: flags 0x2810 carry opcode 5 (registration) and the
        // broadcast bit. It has one question, no answers and one additional record. 0x20 is the
        // length of the 32-byte encoded name.
        var netbios = new List<byte> { 0, 1, 5 << 3, 0x10, 0, 1, 0, 0, 0, 0, 0, 1, 0x20 };
        // The name is padded to 15 characters plus a zero suffix. Each character's two nibbles are
        // added to 'A', so 'N' (0x4E) becomes "EO".
        foreach (char ch in "NAS-01".PadRight(15) + "\0")
            netbios.AddRange([(byte)('A' + (ch >> 4)), (byte)('A' + (ch & 0xF))]);
        // Name terminator, then type 0x20 (NB) and class 1 (IN).
        netbios.AddRange([0, 0, 0x20, 0, 1]);
        var nas = Assert.Single(Feed(new PassiveListenerPlugin(), Udp("10.99.0.9", "10.99.0.255", 137, 137, netbios.ToArray())));
        Assert.Equal("NAS-01", nas.Name);
    }

    [Fact]
    public async Task DeepSweepNarrowsAWideRangeToSlash20()
    {
        var brands = TestKit.Brands();
        // The /16 is listed for deep scanning; the count at the end shows only one /20 of it is
        // swept.
        brands.File.DeepScanRanges = ["172.20.0.0/16"];
        var registry = TestKit.Registry(brands);
        int deep = 0;
        var swept = new TaskCompletionSource();
        // The send callback counts frames whose bytes 38–39 are 172.20, where an ARP frame's
        // target IP starts (14-byte Ethernet header plus 24). The log callback completes once a
        // message mentions the deep sweep.
        var ctx = new ScanContext(TestKit.Adapter(), registry, brands, new ScanOptions { DeepSweep = true },
            f => { if (f[38] == 172 && f[39] == 20) Interlocked.Increment(ref deep); },
            m => { if (m.Contains("deep sweep")) swept.TrySetResult(); });
        ctx.Report(new DeviceObservation { Mac = DeviceMac, IPv4 = IPAddress.Parse("10.99.0.1"), Source = "MNDP" });

        using var cts = new CancellationTokenSource();
        await new RouterAddressProbePlugin().RunActiveAsync(ctx, cts.Token);
        // The sweep is awaited through its log message, not through RunActiveAsync returning.
        await swept.Task.WaitAsync(TimeSpan.FromSeconds(30));
        cts.Cancel();

        // A /20 is sixteen /24 blocks of 254 hosts, giving 4064 probes instead of the whole /16.
        Assert.Equal(16 * 254, deep);
    }

    [Fact]
    public void UbiquitiReplyNamesTheDeviceAndPutsLinkLocalLast()
    {
        var tlvs = new List<byte>();
        foreach (var (type, value) in new (byte, byte[])[]
                 { (0x02, [.. DeviceMac, 169, 254, 1, 5]), (0x02, [.. DeviceMac, 10, 99, 0, 20]), (0x0B, Text("ap-lobby")),
                   (0x0C, Text("U7PG2")), (0x14, Text("UniFi AP-AC-Pro")), (0x03, Text("BZ.qca956x.v6.5")), (0x0D, Text("Guest")) })
            tlvs.AddRange([type, (byte)(value.Length >> 8), (byte)value.Length, .. value]);
        // Two header bytes, then the 16-bit total TLV length.
        byte[] payload = [2, 6, (byte)(tlvs.Count >> 8), (byte)tlvs.Count, .. tlvs];

        var d = Assert.Single(Feed(new UbiquitiPlugin(), Udp("10.99.0.20", "10.99.0.2", UbiquitiPlugin.Port, 50000, payload, TestKit.OurMac)));
        Assert.Equal(("Ubiquiti", "ap-lobby", "UniFi AP-AC-Pro", "BZ.qca956x.v6.5"), (d.Brand, d.Name, d.Model, d.Firmware));
        // The link-local address is listed after the routable one, though it arrived first.
        Assert.Equal([IPAddress.Parse("10.99.0.20"), IPAddress.Parse("169.254.1.5")], d.AllIPv4);
        Assert.Contains("SSID: Guest", d.Details);

        // Our own discovery request carries no TLVs and names nothing.
        Assert.Empty(Feed(new UbiquitiPlugin(), Udp("10.99.0.20", "255.255.255.255", UbiquitiPlugin.Port, 50000, [1, 0, 0, 0])));
    }
}
