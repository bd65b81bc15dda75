/*
 * Drives the health plugin with crafted ARP frames and a ScanContext whose send callback plays the
 * network. OnPacket records address conflicts and repeated broadcasts in ctx.Health.
 * RunActiveAsync and RunLoopTestAsync send frames through the callback, which answers by feeding
 * frames back into the same plugin. Because the callback closes over ctx, ctx is declared first
 * and assigned afterwards.
 */
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Discovery;
using NetFinder.Core.Discovery.Plugins;
using NetFinder.Core.Health;

namespace NetFinder.Tests;

public class HealthTests
{
    /// <summary>An ARP reply claiming <paramref name="ip"/> for <paramref name="mac"/>.</summary>
    private static PacketContext Claim(string mac, string ip)
    {
        byte[] frame = PacketBuilder.ArpRequest(TestKit.Mac(mac), IPAddress.Parse(ip), IPAddress.Parse("10.99.0.254"));
        frame[21] = 2;
        return TestKit.Packet(frame);
    }

    [Fact]
    public void AddressConflictsAreReported()
    {
        var plugin = new HealthPlugin();
        ScanContext ctx = TestKit.Context(TestKit.Registry(), passive: true);

        plugin.OnPacket(Claim("00:00:5e:00:53:01", "10.99.0.2"), ctx);
        var own = Assert.Single(ctx.Health.Snapshot());
        Assert.Equal((HealthKind.IpConflict, "conflict:10.99.0.2"), (own.Kind, own.Key));
        Assert.Contains("this laptop's own address", own.Title);

        // Two devices on one address: passive only, so reported without the ARP check.
        plugin.OnPacket(Claim("00:00:5e:00:53:01", "10.99.0.9"), ctx);
        Assert.Single(ctx.Health.Snapshot());
        plugin.OnPacket(Claim("00:00:5e:00:53:77", "10.99.0.9"), ctx);
        var both = Assert.Single(ctx.Health.Snapshot(), i => i.Key == "conflict:10.99.0.9");
        // Sorted first, since the order in Macs is not asserted.
        Assert.Equal(["00:00:5e:00:53:01", "00:00:5e:00:53:77"], both.Macs.Order());
        Assert.Contains("not verified", both.Title);
    }

    [Fact]
    public async Task ConflictCheckGoesOnAfterAProbeFails()
    {
        var plugin = new HealthPlugin();
        bool failed = false;
        ScanContext ctx = null!;
        // The first ARP probe fails, as when the adapter goes away for a moment; later probes
        // are answered by both devices on the probed address.
        ctx = new ScanContext(TestKit.Adapter(), TestKit.Registry(), TestKit.Brands(), new ScanOptions(), f =>
        {
            // Only ARP frames (EtherType 0x0806) get an answer. The first throws to make the send
            // fail; later ones get two claims on the target IP read at offset 38.
            if (f[12] != 0x08 || f[13] != 0x06) return;
            if (!failed) { failed = true; throw new IOException("adapter gone"); }
            var target = new IPAddress(f.AsSpan(38, 4));
            plugin.OnPacket(Claim("00:00:5e:00:53:01", target.ToString()), ctx);
            plugin.OnPacket(Claim("00:00:5e:00:53:77", target.ToString()), ctx);
        }, _ => { });
        using var cts = new CancellationTokenSource();
        // Runs in the background until cts is cancelled below.
        _ = plugin.RunActiveAsync(ctx, cts.Token);

        foreach (string ip in new[] { "10.99.0.9", "10.99.0.10" })
        {
            plugin.OnPacket(Claim("00:00:5e:00:53:01", ip), ctx);
            plugin.OnPacket(Claim("00:00:5e:00:53:77", ip), ctx);
        }
        // The check takes about two seconds; a busy test run may take longer.
        for (int i = 0; i < 100 && !ctx.Health.Snapshot().Any(x => x.Key == "conflict:10.99.0.10"); i++)
            await Task.Delay(100);
        cts.Cancel();

        Assert.True(failed);
        var verified = Assert.Single(ctx.Health.Snapshot(), i => i.Key == "conflict:10.99.0.10");
        // Unlike the passive case, the title carries no "not verified".
        Assert.Equal("IP conflict on 10.99.0.10", verified.Title);
    }

    [Fact]
    public void TheSameBroadcastEightTimesInASecondLooksLikeALoop()
    {
        var plugin = new HealthPlugin();
        ScanContext ctx = TestKit.Context(TestKit.Registry());
        var frame = TestKit.Packet(PacketBuilder.ArpRequest(TestKit.Mac("00:00:5e:00:53:01"), IPAddress.Parse("10.99.0.9"), IPAddress.Parse("10.99.0.1")));
        // Seven copies, i from 1 to 7, stay below the threshold; the eighth, sent next, trips it.
        for (int i = 1; i < 8; i++) plugin.OnPacket(frame, ctx);
        Assert.DoesNotContain(ctx.Health.Snapshot(), i => i.Kind == HealthKind.Loop);

        plugin.OnPacket(frame, ctx);
        var loop = Assert.Single(ctx.Health.Snapshot(), i => i.Kind == HealthKind.Loop);
        Assert.Equal(["00:00:5e:00:53:01"], loop.Macs);
    }

    [Fact]
    public async Task LoopTestCountsTheCopiesThatComeBack()
    {
        var plugin = new HealthPlugin();
        int echoes = 3;
        ScanContext ctx = null!;
        // The "network" hands each test frame back: once as our own send, then echoes copies.
        ctx = new ScanContext(TestKit.Adapter(), TestKit.Registry(), TestKit.Brands(), new ScanOptions(), f =>
        {
            // The frame counts once as our own send, and each echo adds one more. With 3 echoes
            // that makes 4 copies and a loop; with 2 echoes, 3 copies and no loop.
            plugin.OnOwnPacket(TestKit.Packet(f), ctx);
            for (int i = 0; i < echoes; i++) plugin.OnPacket(TestKit.Packet(f), ctx);
        }, _ => { });

        Assert.Equal("loop detected: a test frame came back 4 times.", await plugin.RunLoopTestAsync(ctx, default));
        // The same single item is switched between active and inactive, not added again.
        Assert.True(Assert.Single(ctx.Health.Snapshot()).Active);

        echoes = 2;
        Assert.Equal("no loop found (3 copies seen, normal on Wi-Fi).", await plugin.RunLoopTestAsync(ctx, default));
        Assert.False(Assert.Single(ctx.Health.Snapshot()).Active);
    }
}
