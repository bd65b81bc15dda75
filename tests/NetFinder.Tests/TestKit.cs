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
    public static readonly byte[] OurMac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];

    public static string TempDir() => Directory.CreateTempSubdirectory("netfinder-test").FullName;

    public static AdapterInfo Adapter(string ip = "10.99.0.2") => new()
    {
        PcapName = "test0", Id = "test0", FriendlyName = "Test", Mac = OurMac, IsUp = true,
        IPv4 = [new AdapterIPv4(IPAddress.Parse(ip), 24)],
    };

    public static BrandCatalog Brands() => BrandCatalog.LoadOrCreate(Path.Combine(TempDir(), "brands.json"), _ => { });

    public static DeviceRegistry Registry(BrandCatalog? brands = null)
    {
        var oui = OuiDatabase.Load(TempDir());
        brands ??= Brands();
        return new DeviceRegistry(() => oui, () => brands);
    }

    /// <summary>A context whose sent frames land in <paramref name="sent"/>.</summary>
    public static ScanContext Context(DeviceRegistry registry, List<byte[]>? sent = null, bool passive = false) =>
        new(Adapter(), registry, Brands(), new ScanOptions { PassiveOnly = passive },
            f => { lock (sent ?? []) sent?.Add(f); }, _ => { });

    public static PacketContext Packet(byte[] frame) => new(frame, DateTime.Now);

    public static byte[] Mac(string text) => Core.Net.MacUtil.Parse(text)!;
}
