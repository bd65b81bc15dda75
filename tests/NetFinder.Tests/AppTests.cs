/*
 * Checks the app's device rows and port tool against registry snapshots built in memory. Device
 * turns one observation into a single snapshot, and each row pairs that snapshot with an adapter.
 * The tests then read grouping, reachability, search text and details from the row. The port check
 * uses real loopback listeners, so it needs no capture.
 */
using System.Net;
using System.Net.Sockets;
using NetFinder.App.ViewModels;
using NetFinder.App.Windows;
using NetFinder.Core.Devices;

namespace NetFinder.Tests;

/// <summary>The app's rows and device tools, compiled in by link.</summary>
public class AppTests
{
    /// <summary>
    /// Reports one observation to a fresh registry and returns its only entry. A null ip leaves the
    /// device with only the link-local IPv6 address, which is how the IPv6-only row is made.
    /// </summary>
    private static DeviceSnapshot Device(string mac, string? ip, string? name = null)
    {
        var registry = TestKit.Registry();
        registry.Report(new DeviceObservation
        {
            Mac = TestKit.Mac(mac), Source = "ARP", Name = name,
            IPv4 = ip is null ? null : IPAddress.Parse(ip),
            IPv6 = ip is null ? IPAddress.Parse("fe80::1") : null,
        });
        return registry.Snapshot().Single();
    }

    [Fact]
    public void RowsGroupByRangeAndKnowWhatTheAdapterReaches()
    {
        var adapter = TestKit.Adapter("10.99.0.2");
        var own = new DeviceRowViewModel(Device("00:00:5e:00:53:07", "10.99.0.7"), adapter);
        var other = new DeviceRowViewModel(Device("00:00:5e:00:53:01", "192.168.88.1"), adapter);
        var v6 = new DeviceRowViewModel(Device("00:00:5e:00:53:09", null), adapter);

        Assert.True(own.IsReachable);
        Assert.Equal("10.99.0.0/24: your network", own.GroupLabel);
        Assert.False(other.IsReachable);
        Assert.Equal("192.168.88.0/24: not reachable from your current IP", other.GroupLabel);
        // Expected order: the adapter's own range first, then other ranges, then IPv6-only rows.
        Assert.True(own.GroupOrder < other.GroupOrder && other.GroupOrder < v6.GroupOrder);
        Assert.Equal("(IPv6 only)", v6.Ip);

        // The adapter moves to the device's range: the row follows.
        other.RefreshGroup(TestKit.Adapter("192.168.88.250"));
        Assert.True(other.IsReachable);
    }

    [Fact]
    public void SearchNeedsEveryTermSomewhereInTheRow()
    {
        var row = new DeviceRowViewModel(Device("b8:69:f4:01:02:03", "192.168.88.1", "core-router"), TestKit.Adapter());
        // A blank query matches every row. Otherwise each term must appear somewhere, ignoring
        // case. "mikrotik" matches through the brand and "b869f4" through the MAC written without
        // separators, though neither is the name or address as given.
        Assert.True(row.Matches("  "));
        Assert.True(row.Matches("mikrotik CORE 88.1"));
        Assert.True(row.Matches("b869f4"));
        Assert.False(row.Matches("mikrotik ubiquiti"));
    }

    [Fact]
    public void DetailsShowTheBrandEntry()
    {
        var row = new DeviceRowViewModel(Device("b8:69:f4:01:02:03", "192.168.88.1"), TestKit.Adapter());
        string text = row.DetailsText(TestKit.Brands());
        Assert.Contains("Brand: MikroTik", text);
        Assert.Contains("Vendor: Routerboard.com", text);
        Assert.Contains("Brand default IPs: 192.168.88.1", text);
        Assert.Contains("Brand note: ", text);
    }

    [Fact]
    public async Task PortCheckReportsOnlyTheOpenPort()
    {
        // Both listeners take free ports. Stopping the second leaves a port that now refuses
        // connections, so the check sees one open and one closed port.
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int openPort = ((IPEndPoint)open.LocalEndpoint).Port, closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            var found = await DeviceTools.CheckPortsAsync(IPAddress.Loopback, [closedPort, openPort], TimeSpan.FromSeconds(2));
            // Only the open port comes back, even though it was listed second.
            Assert.Equal([openPort], found);
        }
        finally { open.Stop(); }
    }
}
