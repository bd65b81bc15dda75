/*
 * Checks how the registry folds observations into devices: a sibling MAC on a shared address, an
 * explicit alias, and a MAC that answers for too many ranges. Each test reports observations
 * through Seen and reads the merged result from Snapshot.
 */
using System.Net;
using NetFinder.Core.Devices;

namespace NetFinder.Tests;

public class RegistryTests
{
    private static DeviceObservation Seen(string mac, string ip, string source = "ARP", string? name = null) =>
        new() { Mac = TestKit.Mac(mac), IPv4 = IPAddress.Parse(ip), Source = source, Name = name };

    [Fact]
    public void SiblingMacOnTheSameAddressFoldsIntoItsDevice()
    {
        var registry = TestKit.Registry();
        // :10 and :11 differ by 1, so the second folds into the first. Its later LLDP report at
        // another IP then brings a name and address along.
        registry.Report(Seen("4c:5e:0c:00:00:10", "10.99.0.5"));
        registry.Report(Seen("4c:5e:0c:00:00:11", "10.99.0.5"));
        registry.Report(Seen("4c:5e:0c:00:00:11", "10.99.0.6", "LLDP", "sw-core"));
        // Further than 64 apart: another device, even on the same address.
        registry.Report(Seen("4c:5e:0c:00:10:11", "10.99.0.5"));

        var devices = registry.Snapshot().ToDictionary(d => d.Mac);
        // 0x1011 − 0x0010 = 4097, far more than 64, so :10:11 stays its own device: two in all.
        Assert.Equal(2, devices.Count);
        var d = devices["4c:5e:0c:00:00:10"];
        Assert.Contains("Also uses MAC 4c:5e:0c:00:00:11", d.Details);
        Assert.Equal("sw-core", d.Name);
        Assert.Contains(IPAddress.Parse("10.99.0.6"), d.AllIPv4);
    }

    [Fact]
    public void AliasMergesTheSecondEntryIntoTheDevice()
    {
        var registry = TestKit.Registry();
        var removed = new List<string>();
        registry.DeviceRemoved += removed.Add;
        registry.Report(Seen("00:00:5e:00:53:01", "10.99.0.7"));
        registry.Report(Seen("00:00:5e:00:53:99", "192.168.88.7", "Router probe", "backup-link"));

        // Maps the second MAC onto the first, so the later report under :99 lands on :01.
        // DeviceRemoved fires for the absorbed MAC.
        registry.AddAlias(TestKit.Mac("00:00:5e:00:53:99"), TestKit.Mac("00:00:5e:00:53:01"));
        registry.Report(Seen("00:00:5e:00:53:99", "192.168.88.8"));

        Assert.Equal(["00:00:5e:00:53:99"], removed);
        var d = Assert.Single(registry.Snapshot());
        Assert.Equal("00:00:5e:00:53:01", d.Mac);
        Assert.Equal(["10.99.0.7", "192.168.88.7", "192.168.88.8"], d.AllIPv4.Select(i => i.ToString()).Order());
        // The name and source of the absorbed entry survive the merge.
        Assert.Equal("backup-link", d.Name);
        Assert.Contains("Router probe", d.Sources);
    }

    [Fact]
    public void ProxyArpStopsRecordingNewAddresses()
    {
        var registry = TestKit.Registry();
        // More than 16 /24 ranges: the 17th marks the device as answering for others.
        for (int n = 0; n <= 16; n++)
            registry.Report(Seen("00:00:5e:00:53:01", $"10.{n}.0.1"));
        Assert.True(registry.IsProxyArpMac(TestKit.Mac("00:00:5e:00:53:01")));

        registry.Report(Seen("00:00:5e:00:53:01", "10.200.0.1"));
        var d = Assert.Single(registry.Snapshot());
        Assert.True(d.IsProxyArp);
        // The 17 addresses already seen are kept; new ones are not added.
        Assert.Equal(17, d.AllIPv4.Count);
        Assert.DoesNotContain(IPAddress.Parse("10.200.0.1"), d.AllIPv4);
    }
}
