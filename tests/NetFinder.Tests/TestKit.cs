/*
 * Builds the fixtures the tests share: a made-up adapter that is up on a /24, a brand catalogue
 * and device registry each backed by a fresh temporary folder, a scan context whose two callbacks
 * do nothing, and BOOTP/DHCP payloads assembled byte by byte.
 */
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery;
using NetFinder.Core.Vendor;

namespace NetFinder.Tests;

/// <summary>What the tests share: a made-up adapter, a scan context over the real registry and
/// catalogue, and temporary folders.</summary>
internal static class TestKit
{
    /// <summary>
    /// Serves as the test adapter's MAC and as a frame address in other tests.
    /// </summary>
    public static readonly byte[] OurMac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];

    /// <summary>
    /// Each call makes a new, uniquely named folder, so tests never share files.
    /// </summary>
    public static string TempDir() => Directory.CreateTempSubdirectory("netfinder-test").FullName;

    public static AdapterInfo Adapter(string ip = "10.99.0.2") => new()
    {
        PcapName = "test0", Id = "test0", FriendlyName = "Test", Mac = OurMac, IsUp = true,
        IPv4 = [new AdapterIPv4(IPAddress.Parse(ip), 24)],
    };

    /// <summary>
    /// The folder is new, so the catalogue starts from a missing brands file; its log messages are
    /// dropped.
    /// </summary>
    public static BrandCatalog Brands() => BrandCatalog.LoadOrCreate(Path.Combine(TempDir(), "brands.json"), _ => { });

    public static DeviceRegistry Registry(BrandCatalog? brands = null)
    {
        // An empty folder holds no downloaded lists, so this gives the built-in OUI list.
        var oui = OuiDatabase.Load(TempDir());
        brands ??= Brands();
        return new DeviceRegistry(() => oui, () => brands);
    }

    /// <summary>A context over the test adapter that sends nowhere.</summary>
    public static ScanContext Context(DeviceRegistry registry, bool passive = false) =>
        new(Adapter(), registry, Brands(), new ScanOptions { PassiveOnly = passive }, _ => { }, _ => { });

    public static PacketContext Packet(byte[] frame) => new(frame, DateTime.Now);

    public static byte[] Mac(string text) => Core.Net.MacUtil.Parse(text)!;

    /// <summary>A BOOTP/DHCP payload: <paramref name="op"/> 1 from a client, 2 from a server.</summary>
    public static byte[] Dhcp(byte op, byte[] clientMac, byte messageType, string? yourIp = null,
        string? requestedIp = null, string? serverId = null, string? host = null, string? vendorClass = null)
    {
        // The fixed BOOTP header is 236 bytes, all zero to start, with options appended after it.
        var d = new List<byte>(new byte[236]);
        // Op code, then hardware type 1 (Ethernet) and hardware address length 6.
        d[0] = op; d[1] = 1; d[2] = 6;
        // The 'your' (offered) address field starts at offset 16.
        if (yourIp is not null) d.SetRange(16, IPAddress.Parse(yourIp).GetAddressBytes());
        // The client hardware address field starts at offset 28; only its first six bytes are
        // filled.
        for (int i = 0; i < 6; i++) d[28 + i] = clientMac[i];
        // The DHCP magic cookie, then option 53 (message type) with length 1.
        d.AddRange(new byte[] { 99, 130, 83, 99, 53, 1, messageType });
        void Option(byte code, byte[] value) { d.Add(code); d.Add((byte)value.Length); d.AddRange(value); }
        if (requestedIp is not null) Option(50, IPAddress.Parse(requestedIp).GetAddressBytes());
        if (serverId is not null) Option(54, IPAddress.Parse(serverId).GetAddressBytes());
        if (host is not null) Option(12, System.Text.Encoding.ASCII.GetBytes(host));
        if (vendorClass is not null) Option(60, System.Text.Encoding.ASCII.GetBytes(vendorClass));
        // Option 255 ends the option list.
        d.Add(255);
        return d.ToArray();
    }

    /// <summary>
    /// Overwrites bytes in place and never grows the list, so at + bytes.Length must not exceed
    /// Count.
    /// </summary>
    private static void SetRange(this List<byte> list, int at, byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++) list[at + i] = bytes[i];
    }
}
