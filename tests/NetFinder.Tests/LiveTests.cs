/*
 * Exercises capture, scanning, relaying and the user-space TCP stack on real links, with nf0
 * scanning and nf1 as the far side. Nf looks up an adapter by pcap name. Watch captures on nf1 so
 * a test can assert what nf0 sent or did not send. Some tests play a device by sending raw frames
 * on nf1 themselves; otherwise the kernel answers for 192.168.88.1.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetFinder.Core.Capture;
using NetFinder.Core.Discovery;
using NetFinder.Core.Reach;
using NetFinder.Core.Reach.UserStack;

namespace NetFinder.Tests;

/// <summary>
/// Runs on real links inside .ci/run's network namespace: nf0 (10.99.0.2/24) is the adapter
/// that scans, and the kernel behind nf1 is a device at 192.168.88.1. One collection, so no two
/// tests capture at once.
/// </summary>
[Collection("Live")]
public class LiveTests
{
    private static readonly IPAddress Device = IPAddress.Parse("192.168.88.1");

    /// <summary>
    /// Single throws if the link is absent or listed twice.
    /// </summary>
    private static AdapterInfo Nf(string name) => AdapterService.GetAdapters().Single(a => a.PcapName == name);

    /// <summary>The frames matching <paramref name="filter"/> that arrive on nf1 while it listens.</summary>
    private static (CaptureSession Session, ConcurrentQueue<PacketContext> Seen) Watch(string filter)
    {
        var session = CaptureSession.Open(Nf("nf1"), filter);
        var seen = new ConcurrentQueue<PacketContext>();
        // The handler is attached before Start so no early frame is missed.
        session.PacketArrived += seen.Enqueue;
        session.Start();
        return (session, seen);
    }

    [Fact]
    public void AdaptersListTheScanningLinkWithItsAddress()
    {
        AdapterInfo nf0 = Nf("nf0");
        Assert.Contains(new AdapterIPv4(IPAddress.Parse("10.99.0.2"), 24), nf0.IPv4);
        Assert.True(nf0.IsUp);
        Assert.Equal(6, nf0.Mac.Length);
    }

    [Fact]
    public async Task ScanFindsTheDeviceOnAnotherRangeAndStopEndsTheProbes()
    {
        AdapterInfo nf0 = Nf("nf0");
        var brands = TestKit.Brands();
        var registry = TestKit.Registry(brands);
        using var engine = new ScanEngine(registry, () => brands, _ => { });
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // FirstRoundCompleted.
        var firstRound = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.FirstRoundCompleted += firstRound.SetResult;

        engine.Start(nf0, new ScanOptions());
        await firstRound.Task.WaitAsync(TimeSpan.FromSeconds(60));

        var device = Assert.Single(registry.Snapshot(), d => d.AllIPv4.Contains(Device));
        Assert.Equal(Nf("nf1").MacText, device.Mac);
        // The device sits only on another range; the expected hint and source show it was found
        // through a brand default IP.
        Assert.Equal("Maybe MikroTik (default IP)", device.BrandHint);
        Assert.Contains("Default IP", device.Sources);

        engine.Stop();
        Assert.False(engine.IsRunning);
        // After Stop, nf1 watches for 1.5 seconds; any ARP from nf0 would mean probes are still
        // running.
        var (watch, seen) = Watch($"arp and ether src {nf0.MacText}");
        using (watch) await Task.Delay(1500);
        Assert.Empty(seen);
    }

    [Fact]
    public async Task PassiveScanSendsNoArpAndStillLearnsFromDhcp()
    {
        AdapterInfo nf0 = Nf("nf0");
        byte[] client = TestKit.Mac("00:00:5e:00:53:42");
        var brands = TestKit.Brands();
        var registry = TestKit.Registry(brands);
        // Watching starts before the engine, so any ARP the passive scan sent would be caught.
        var (watch, seen) = Watch($"arp and ether src {nf0.MacText}");
        using (watch)
        using (var engine = new ScanEngine(registry, () => brands, _ => { }))
        {
            engine.Start(nf0, new ScanOptions { PassiveOnly = true });
            using var sender = CaptureSession.Open(Nf("nf1"), "arp");
            sender.Send(PacketBuilder.Udp4(client, PacketBuilder.BroadcastMac, IPAddress.Any, IPAddress.Broadcast, 68, 67,
                TestKit.Dhcp(1, client, 3, requestedIp: "10.99.0.42", host: "printer-7", vendorClass: "HP LaserJet")));
            await Task.Delay(3000);
        }

        Assert.Empty(seen);
        var d = Assert.Single(registry.Snapshot(), d => d.Mac == "00:00:5e:00:53:42");
        Assert.Equal(IPAddress.Parse("10.99.0.42"), d.IPv4);
        Assert.Equal("printer-7", d.Name);
        Assert.Contains("DHCP vendor class: HP LaserJet", d.Details);
    }

    [Fact]
    public async Task RelayReachesTheDeviceAndRewritesHostAndLocation()
    {
        // Bound to the device address, so the listener sits behind nf1. The server reads until the
        // blank line that ends the request headers.
        var web = new TcpListener(Device, 80);
        web.Start();
        string request = "";
        Task serve = Task.Run(async () =>
        {
            using TcpClient c = await web.AcceptTcpClientAsync();
            NetworkStream s = c.GetStream();
            var buf = new byte[4096];
            while (!request.Contains("\r\n\r\n"))
            {
                int n = await s.ReadAsync(buf);
                if (n == 0) break;
                request += Encoding.ASCII.GetString(buf, 0, n);
            }
            // The Location points at the device address, so rewriting it can be checked.
            await s.WriteAsync("HTTP/1.1 302 Found\r\nLocation: http://192.168.88.1/login\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        try
        {
            using var relay = await DeviceRelay.StartAsync(Nf("nf0"), Device, IPAddress.Parse("192.168.88.250"), [80, 443, 8080], _ => { });
            var url = new Uri(relay.LocalUrl(https: false));
            using var browser = new TcpClient();
            await browser.ConnectAsync(IPAddress.Loopback, url.Port);
            NetworkStream stream = browser.GetStream();
            // The Host header names loopback; the device should see its own address instead.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: 127.0.0.1:{url.Port}\r\n\r\n"));
            // ReadToEnd finishes because the reply says Connection: close.
            string reply = await new StreamReader(stream).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
            await serve;

            Assert.StartsWith("GET / HTTP/1.1\r\nHost: 192.168.88.1\r\n", request);
            Assert.StartsWith("HTTP/1.1 302 Found\r\n", reply);
            Assert.Contains($"\r\nLocation: http://127.0.0.1:{url.Port}/login\r\n", reply);
        }
        finally { web.Stop(); }
    }

    [Fact]
    public async Task UserStackAcksARepeatedSynAckAndResendsLostData()
    {
        // The test plays a device at 192.168.88.2 on nf1, an address no kernel here answers for.
        AdapterInfo nf1 = Nf("nf1");
        IPAddress deviceIp = IPAddress.Parse("192.168.88.2");
        var fromUs = new BlockingCollection<TcpSegment>();
        // Only frames to the played device are captured, which is what the virtual host sends.
        using var wire = CaptureSession.Open(nf1, $"tcp and dst host {deviceIp}");
        wire.PacketArrived += p => { if (Frames.ParseTcp(p.Data) is { } s) fromUs.Add(s); };
        wire.Start();
        using var host = VirtualHost.Start(Nf("nf0"), IPAddress.Parse("192.168.88.250"));
        // nf1's MAC is given as the device MAC, so the host's frames reach the capture on nf1.
        UserTcpConnection conn = host.Connect(deviceIp, 80, nf1.Mac);

        TcpSegment syn = fromUs.TryTake(out var first, TimeSpan.FromSeconds(3)) ? first : throw new TimeoutException("no SYN");
        TcpSegment Next()
        {
            // Our SYN is sent again when the capture is slow to hand over the SYN-ACK; those
            // repeats are skipped.
            while (fromUs.TryTake(out var s, TimeSpan.FromSeconds(3)))
                if (s.Flags != TcpFlags.Syn) return s;
            throw new TimeoutException("nothing sent");
        }
        // Frames go from nf1 to the host. They always acknowledge syn.Seq + 1, so none of our data
        // is ever acked. The 1460 MSS option is sent only with SYN.
        void Reply(uint seq, TcpFlags flags, byte[] payload) => wire.Send(Frames.Tcp(nf1.Mac, host.Mac, syn.DstIp, syn.SrcIp, 1,
            80, syn.SrcPort, seq, syn.Seq + 1, flags, 65535, payload, flags.HasFlag(TcpFlags.Syn) ? (ushort)1460 : (ushort)0));

        // With sequence 1000, the handshake ACK must acknowledge 1001.
        Reply(1000, TcpFlags.Syn | TcpFlags.Ack, []);
        TcpSegment ack = Next();
        Assert.Equal((TcpFlags.Ack, 1001u), (ack.Flags, ack.Ack));
        await conn.Connected.WaitAsync(TimeSpan.FromSeconds(2));
        // Our handshake ACK was lost: the device sends its SYN-ACK again and must be answered.
        Reply(1000, TcpFlags.Syn | TcpFlags.Ack, []);
        ack = Next();
        Assert.Equal((TcpFlags.Ack, 1001u), (ack.Flags, ack.Ack));

        // Our data is lost while the device keeps talking; the bare ACKs we send back must not
        // hold off the retransmission.
        conn.Send("hello"u8);
        Assert.Equal("hello"u8.ToArray(), Next().Payload.ToArray());
        bool resent = false;
        // Each round sends one new byte at 1001 + i while acking only the SYN, so "hello" stays
        // unacknowledged. Up to 15 rounds of 200 ms give it about 3 seconds to be resent.
        for (uint i = 0; i < 15 && !resent; i++)
        {
            Reply(1001 + i, TcpFlags.Ack | TcpFlags.Psh, [(byte)'x']);
            await Task.Delay(200);
            while (fromUs.TryTake(out var s)) resent |= s.Payload.Span.SequenceEqual("hello"u8);
        }
        Assert.True(resent);
    }

    [Fact]
    public async Task ArpProberFindsTheTakenAddressOnly()
    {
        var free = IPAddress.Parse("192.168.88.77");
        // free has no owner, so only the kernel-held device address answers within the second.
        var inUse = await ArpProber.FindInUseAsync(Nf("nf0"), [Device, free], TimeSpan.FromSeconds(1));
        Assert.Equal([Device], inUse);
    }
}
