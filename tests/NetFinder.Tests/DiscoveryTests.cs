using System.Buffers.Binary;
using System.Net;
using System.Text;
using NetFinder.Core.Capture;
using NetFinder.Core.Discovery.Plugins;

namespace NetFinder.Tests;

public class DiscoveryTests
{
    private static readonly byte[] DeviceMac = TestKit.Mac("4c:5e:0c:aa:bb:cc");

    private static void Tlv(List<byte> into, ushort type, byte[] value)
    {
        var head = new byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(head, type);
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(2), (ushort)value.Length);
        into.AddRange(head);
        into.AddRange(value);
    }

    [Fact]
    public void MndpAnnouncementNamesAMikroTik()
    {
        var payload = new List<byte> { 0, 0, 0, 0 };
        Tlv(payload, 0x01, DeviceMac);
        Tlv(payload, 0x05, Encoding.UTF8.GetBytes("core-router"));
        Tlv(payload, 0x07, Encoding.UTF8.GetBytes("7.16"));
        Tlv(payload, 0x0C, Encoding.UTF8.GetBytes("RB5009"));
        Tlv(payload, 0x10, Encoding.UTF8.GetBytes("ether1"));
        Tlv(payload, 0x11, [192, 168, 88, 1]);
        var frame = PacketBuilder.Udp4(DeviceMac, PacketBuilder.BroadcastMac, IPAddress.Parse("192.168.88.1"),
            IPAddress.Broadcast, MndpPlugin.Port, MndpPlugin.Port, payload.ToArray());

        var registry = TestKit.Registry();
        new MndpPlugin().OnPacket(TestKit.Packet(frame), TestKit.Context(registry));

        var d = Assert.Single(registry.Snapshot());
        Assert.Equal("4c:5e:0c:aa:bb:cc", d.Mac);
        Assert.Equal(IPAddress.Parse("192.168.88.1"), d.IPv4);
        Assert.Equal("MikroTik", d.Brand);
        Assert.Equal("core-router", d.Name);
        Assert.Equal("RB5009", d.Model);
        Assert.Equal("7.16", d.Firmware);
        Assert.Contains("MNDP interface: ether1", d.Details);
    }
}
