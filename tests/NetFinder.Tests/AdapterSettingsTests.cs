using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Reach;

namespace NetFinder.Tests;

public class AdapterSettingsTests
{
    private static IPAddress Ip(string text) => IPAddress.Parse(text);
    /// <summary>
    /// Addresses without a mask get prefix 24; the '!' is there because unparseable text gives
    /// null.
    /// </summary>
    private static AdapterIPv4 Addr(string text) => AdapterIpSettings.ParseAddress(text, 24)!;

    [Fact]
    public void ValidateExplainsWhatCannotWork()
    {
        // Null means the settings can work; an extra address in another range is accepted.
        Assert.Null(AdapterIpSettings.Validate(Ip("192.168.88.250"), 24, Ip("192.168.88.1"), [Addr("192.168.1.250/24")]));
        Assert.Contains("valid IP", AdapterIpSettings.Validate(null, 24, null));
        // Prefixes are accepted only from /1 to /30, so /31 is rejected.
        Assert.Contains("between /1 and /30", AdapterIpSettings.Validate(Ip("192.168.88.250"), 31, null));
        Assert.Contains("network address", AdapterIpSettings.Validate(Ip("192.168.88.0"), 24, null));
        Assert.Contains("broadcast address", AdapterIpSettings.Validate(Ip("192.168.88.255"), 24, null));
        Assert.Contains("cannot be used", AdapterIpSettings.Validate(Ip("127.0.0.5"), 8, null));
        Assert.Contains("not in 192.168.88.0/24", AdapterIpSettings.Validate(Ip("192.168.88.250"), 24, Ip("192.168.1.1")));
        Assert.Contains("own address", AdapterIpSettings.Validate(Ip("192.168.88.250"), 24, Ip("192.168.88.250")));
        // Problems with an extra address are prefixed "Extra address <ip>/<prefix>:".
        Assert.StartsWith("Extra address 192.168.1.0/24:", AdapterIpSettings.Validate(Ip("192.168.88.250"), 24, null, [Addr("192.168.1.0/24")]));
        // An extra equal to the main IP is rejected even when its prefix differs.
        Assert.Contains("same as the main", AdapterIpSettings.Validate(Ip("192.168.88.250"), 24, null, [Addr("192.168.88.250/16")]));
    }

    [Fact]
    public void MasksAndAddressesParseInEveryForm()
    {
        Assert.Equal([24, 24, 20, 0], new[] { "24", " /24 ", "255.255.240.0", "0" }.Select(AdapterIpSettings.ParseMask).Select(p => p!.Value));
        // Masks with gaps, prefixes above 32, and host addresses are all rejected.
        Assert.All(new[] { "", "33", "255.0.255.0", "192.168.1.5", "abc" }, t => Assert.Null(AdapterIpSettings.ParseMask(t)));

        Assert.Equal(new AdapterIPv4(Ip("10.1.2.3"), 16), AdapterIpSettings.ParseAddress("10.1.2.3/255.255.0.0", 24));
        Assert.Equal(new AdapterIPv4(Ip("10.1.2.3"), 24), AdapterIpSettings.ParseAddress("10.1.2.3", 24));
        // A mask that cannot be parsed falls back to the default prefix rather than failing the
        // address.
        Assert.Equal(new AdapterIPv4(Ip("10.1.2.3"), 24), AdapterIpSettings.ParseAddress("10.1.2.3/nonsense", 24));
        // IPv6 text gives null.
        Assert.Null(AdapterIpSettings.ParseAddress("fe80::1/64", 24));
    }

    private static string[] Lines(List<string[]> commands) => commands.Select(c => string.Join(" ", c)).ToArray();

    [Fact]
    public void StaticCommandsSetTheMainAddressBeforeTheExtrasAndDns()
    {
        Assert.Equal(
        [
            "interface ipv4 set address name=7 source=static address=192.168.88.250 mask=255.255.255.0 gateway=192.168.88.1",
            "interface ipv4 add address name=7 address=192.168.1.250 mask=255.255.0.0",
            "interface ipv4 set dnsservers name=7 source=static address=1.1.1.1 register=primary validate=no",
            "interface ipv4 add dnsservers name=7 address=8.8.8.8 index=2 validate=no",
        ], Lines(AdapterIpSettings.StaticCommands(7, Addr("192.168.88.250"), Ip("192.168.88.1"),
            [Ip("1.1.1.1"), Ip("8.8.8.8")], [Addr("192.168.1.250/16")])));

        // With no gateway and no DNS, both are set explicitly to "none".
        Assert.EndsWith("gateway=none", Lines(AdapterIpSettings.StaticCommands(7, Addr("10.0.0.5"), null, [], []))[0]);
        Assert.EndsWith("address=none validate=no", Lines(AdapterIpSettings.StaticCommands(7, Addr("10.0.0.5"), null, [], []))[1]);
    }

    [Fact]
    public void RestoreCommandsPutBackWhatWasThere()
    {
        // DNS that came from DHCP is not restored as static: the result is plain DHCP. Empty
        // settings also restore DHCP.
        Assert.Equal(Lines(AdapterIpSettings.DhcpCommands(7)),
            Lines(AdapterIpSettings.RestoreCommands(7, new IpSettings { Dhcp = true, Dns = [Ip("10.99.0.1")], DnsFromDhcp = true })));
        Assert.Equal(Lines(AdapterIpSettings.DhcpCommands(7)), Lines(AdapterIpSettings.RestoreCommands(7, new IpSettings())));
        // Static DNS on a DHCP adapter is kept after the switch back to DHCP.
        Assert.Equal(
        [
            "interface ipv4 set address name=7 source=dhcp",
            "interface ipv4 set dnsservers name=7 source=static address=1.1.1.1 register=primary validate=no",
        ], Lines(AdapterIpSettings.RestoreCommands(7, new IpSettings { Dhcp = true, Dns = [Ip("1.1.1.1")] })));

        var staticOne = new IpSettings
        {
            Addresses = [Addr("192.168.88.250"), Addr("192.168.1.250")],
            Gateways = [Ip("192.168.88.1"), Ip("192.168.88.2")],
        };
        string[] restore = Lines(AdapterIpSettings.RestoreCommands(7, staticOne));
        // Only the first gateway is restored, on the main address line; the second address is
        // added without one.
        Assert.Equal(3, restore.Length);
        Assert.EndsWith("address=192.168.88.250 mask=255.255.255.0 gateway=192.168.88.1", restore[0]);
        Assert.EndsWith("address=192.168.1.250 mask=255.255.255.0", restore[1]);
    }

    [Fact]
    public void OriginalSettingsAreSavedOnceReadBackAndCleared()
    {
        // The "sub" folder does not exist yet; Load gives null instead of throwing.
        var store = new OriginalSettingsStore(Path.Combine(TestKit.TempDir(), "sub", "original.json"));
        Assert.Null(store.Load());
        var first = new IpSettings { Addresses = [Addr("10.99.0.2")], Gateways = [Ip("10.99.0.1")], Dns = [Ip("1.1.1.1")] };
        store.SaveIfNone(TestKit.Adapter(), first);
        // The second save is ignored, so the settings from before the first change are the ones
        // kept.
        store.SaveIfNone(TestKit.Adapter(), new IpSettings { Dhcp = true });

        var (id, name, settings) = store.Load()!.Value;
        Assert.Equal(("test0", "Test"), (id, name));
        Assert.Equal("static 10.99.0.2/24, gateway 10.99.0.1, DNS 1.1.1.1", settings.Describe());

        store.Clear();
        Assert.False(store.Has);
        Assert.Null(store.Load());
    }
}
