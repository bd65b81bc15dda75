/*
 * Tests vendor and brand lookup: the built-in OUI list, downloading the three IEEE lists, creating
 * the brands file or falling back from it, and how the registry turns vendor or IP into a brand or
 * hint. Download tests go through WithServer, which sets the static OuiDatabase.BaseUrl to a
 * loopback HttpListener before running the body.
 */
using System.Net;
using System.Text;
using NetFinder.Core.Devices;
using NetFinder.Core.Vendor;

namespace NetFinder.Tests;

public class VendorTests
{
    [Fact]
    public void BuiltInListNamesARouterBrandPrefix()
    {
        var oui = OuiDatabase.Load(TestKit.TempDir());
        Assert.Equal("built-in list", oui.SourceDescription);
        Assert.Equal("Routerboard.com", oui.Lookup(TestKit.Mac("b8:69:f4:01:02:03")));
        Assert.Null(oui.Lookup(TestKit.Mac("00:00:5e:00:53:01")));
    }

    private const string Header = "Registry,Assignment,Organization Name,Organization Address\n";

    /// <summary>Serves the three IEEE lists on 127.0.0.1; a list missing from
    /// <paramref name="files"/> answers 404.</summary>
    private static async Task<T> WithServer<T>(Dictionary<string, string> files, Func<Task<T>> run)
    {
        // Binding to port 0 makes the system pick a free port; it is read and released for the
        // HttpListener.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is stopped by the using at the end,
                // which ends this loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                // Keys are relative paths such as "oui/oui.csv", so the leading slash is trimmed.
                if (files.TryGetValue(c.Request.Url!.AbsolutePath.TrimStart('/'), out string? body))
                    await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
        // BaseUrl is static and stays pointed at this server after the test.
        OuiDatabase.BaseUrl = $"http://127.0.0.1:{port}";
        return await run();
    }

    [Fact]
    public async Task DownloadedListsWinByLongestAssignmentAndAFailedUpdateKeepsThem()
    {
        string dir = TestKit.TempDir();
        var good = new Dictionary<string, string>
        {
            ["oui/oui.csv"] = Header + "MA-L,AABBCC,\"Big Maker, Inc.\",\"1 Road, Town\"\n",
            ["oui28/mam.csv"] = Header + "MA-M,AABBCCD,Middle Maker,Somewhere\n",
            ["oui36/oui36.csv"] = Header + "MA-S,AABBCC123,Small Maker,Elsewhere\n",
        };
        var progress = new List<string>();
        // The lambda returns 0 only because WithServer needs a result type.
        await WithServer(good, async () => { await OuiDatabase.DownloadUpdateAsync(dir, new SyncProgress(progress)); return 0; });
        Assert.NotEmpty(progress);

        var oui = OuiDatabase.Load(dir);
        Assert.StartsWith("downloaded ", oui.SourceDescription);
        Assert.Equal(3, oui.Count);
        // aa:bb:cc:01 matches only the six-digit MA-L prefix AABBCC.
        Assert.Equal("Big Maker, Inc.", oui.Lookup(TestKit.Mac("aa:bb:cc:01:00:00")));
        // aa:bb:cc:d0 matches AABBCC and the seven-digit AABBCCD; the longer one wins.
        Assert.Equal("Middle Maker", oui.Lookup(TestKit.Mac("aa:bb:cc:d0:00:00")));
        // aa:bb:cc:12:30 matches AABBCC and the nine-digit AABBCC123, so the MA-S entry wins.
        Assert.Equal("Small Maker", oui.Lookup(TestKit.Mac("aa:bb:cc:12:30:00")));

        // The third list is missing on the server: the update fails and the old copy stays.
        var broken = new Dictionary<string, string>
        {
            ["oui/oui.csv"] = Header + "MA-L,AABBCC,Other Maker,\n",
            ["oui28/mam.csv"] = good["oui28/mam.csv"],
        };
        // oui36/oui36.csv answers 404, so the download throws and the files from the first update
        // are kept.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            WithServer(broken, async () => { await OuiDatabase.DownloadUpdateAsync(dir, new SyncProgress([])); return 0; }));
        Assert.Equal("Big Maker, Inc.", OuiDatabase.Load(dir).Lookup(TestKit.Mac("aa:bb:cc:01:00:00")));
    }

    /// <summary>
    /// Reports straight into the list on the calling thread, so messages are present when the
    /// assertion runs.
    /// </summary>
    private sealed class SyncProgress(List<string> into) : IProgress<string>
    {
        public void Report(string value) => into.Add(value);
    }

    [Fact]
    public void MissingBrandsFileIsWrittenWithDefaultsAndAnUnreadableOneIsKept()
    {
        string path = Path.Combine(TestKit.TempDir(), "brands.json");
        var created = BrandCatalog.LoadOrCreate(path, _ => { });
        Assert.True(File.Exists(path));
        Assert.Equal(path, created.LoadedFrom);
        Assert.Contains("\"tempIpHostOctets\"", File.ReadAllText(path));
        Assert.Contains(IPAddress.Parse("192.168.88.1"), created.ProbeIps);
        // A second load finds the file now present, and a lower-case search still returns the
        // MikroTik entry.
        Assert.Equal("MikroTik", BrandCatalog.LoadOrCreate(path, _ => { }).Find("mikrotik")!.Name);

        File.WriteAllText(path, "{ not json");
        var log = new List<string>();
        // The file does not parse, so built-in defaults are used, the file is left as written and
        // exactly one message is logged.
        var fallback = BrandCatalog.LoadOrCreate(path, log.Add);
        Assert.Equal("{ not json", File.ReadAllText(path));
        Assert.Equal("built-in defaults", fallback.LoadedFrom);
        Assert.NotEmpty(fallback.File.Brands);
        Assert.Single(log);
    }

    [Fact]
    public void RegistryTakesTheBrandFromTheVendorAndHintsFromADefaultIp()
    {
        var registry = TestKit.Registry();
        // The vendor for this prefix is Routerboard.com, which the registry turns into the brand
        // MikroTik.
        registry.Report(new DeviceObservation { Mac = TestKit.Mac("b8:69:f4:01:02:03"), Source = "ARP", IPv4 = IPAddress.Parse("10.99.0.7") });
        registry.Report(new DeviceObservation { Mac = TestKit.Mac("00:00:5e:00:53:01"), Source = "ARP", IPv4 = IPAddress.Parse("192.168.88.1") });

        var devices = registry.Snapshot().ToDictionary(d => d.Mac);
        Assert.Equal("Routerboard.com", devices["b8:69:f4:01:02:03"].Vendor);
        Assert.Equal("MikroTik", devices["b8:69:f4:01:02:03"].Brand);
        Assert.Null(devices["00:00:5e:00:53:01"].Brand);
        Assert.Equal("Maybe MikroTik (default IP)", devices["00:00:5e:00:53:01"].BrandHint);
    }
}
