using System.Net;
using NetFinder.Core.Capture;

namespace NetFinder.Tests;

/// <summary>
/// Runs on real links inside .ci/run's network namespace: nf0 (10.99.0.2/24) is the adapter
/// that scans, and the kernel behind nf1 is a device at 192.168.88.1. One collection, so no two
/// tests capture at once.
/// </summary>
[Collection("Live")]
public class LiveTests
{
    [Fact]
    public void AdaptersListTheScanningLinkWithItsAddress()
    {
        AdapterInfo nf0 = Assert.Single(AdapterService.GetAdapters(), a => a.PcapName == "nf0");
        Assert.Contains(new AdapterIPv4(IPAddress.Parse("10.99.0.2"), 24), nf0.IPv4);
        Assert.True(nf0.IsUp);
        Assert.Equal(6, nf0.Mac.Length);
    }
}
