using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Health;
using NetFinder.Core.Net;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Finds and surfaces problems that no other plugin detects:
///
/// IP conflicts: two devices using the same address. Detected by watching ARP,
/// verified with targeted ARP requests when two devices are seen on one address
/// within the claim window. Also catches the address of our own adapter
/// appearing on another device.
///
/// Switching loops: the same broadcast frame seen repeatedly within a second,
/// and an active test that sends frames carrying a nonce and counts how often
/// each one comes back.
///
/// Broadcast storms: 2000 or more broadcast frames per second for 3 s.
/// </summary>
public sealed class HealthPlugin : IDiscoveryPlugin, IOwnFrameObserver
{
    /// <summary>
    /// Frames of this EtherType are counted as loop-test copies both on receive and on our own
    /// send, so the sent frame is copy number one.
    /// </summary>
    public const ushort LoopEtherType = 0x9000;
    /// <summary>
    /// A broadcast frame seen this many times, byte for byte, within one duplicate window is
    /// reported once as a possible loop; the report fires on exactly the eighth copy, not on later
    /// ones.
    /// </summary>
    internal const int DuplicateThreshold = 8;
    internal const int StormFramesPerSecond = 2000;
    internal const int StormSeconds = 3;
    /// <summary>
    /// Our own sent frame counts as one copy, so four means at least three echoes came back.
    /// </summary>
    internal const int LoopTestThreshold = 4;

    private static readonly byte[] LoopMagic = "NDF-LOOP"u8.ToArray();
    private static readonly TimeSpan ClaimWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ReverifyAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// IP address to (formatted MAC to last time it claimed that address); entries are never
    /// removed, only aged out by ClaimWindow when read.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, ConcurrentDictionary<string, DateTime>> _claims = new();
    private readonly ConcurrentDictionary<IPAddress, DateTime> _lastVerify = new();
    private readonly BlockingCollection<IPAddress> _verifyQueue = new();
    /// <summary>
    /// Present only while a verification for that address is running; HandleArp adds every
    /// answering MAC to it.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, ConcurrentDictionary<string, byte>> _verifying = new();
    private Task? _verifier;

    private readonly object _dupLock = new();
    /// <summary>
    /// Keyed by an FNV-1a hash of the whole frame, so different frames that collide are counted
    /// together.
    /// </summary>
    private readonly Dictionary<ulong, (int Count, long FirstTickMs, string Source, ushort EtherType)> _dups = new();
    private long _dupWindowStart = Environment.TickCount64;
    private long _secondStart = Environment.TickCount64;
    private int _broadcastThisSecond;
    private int _stormSeconds;

    private readonly ConcurrentDictionary<ulong, int> _loopTestCopies = new();
    private int _round;

    public string Name => "Network health";

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.Arp is not null) HandleArp(p, ctx);

        // The multicast test also accepts true broadcast frames, whose group bit is set.
        if (MacUtil.IsMulticast(p.DestinationMac))
            CountBroadcast(p, ctx);

        if (p.EtherTypeOrLength == LoopEtherType)
            CountLoopFrame(p);
    }

    /// <summary>
    /// Frames we send ourselves: the loop-test frame we send counts as its
    /// first copy.
    /// </summary>
    public void OnOwnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.EtherTypeOrLength == LoopEtherType)
            CountLoopFrame(p);
    }

    private void HandleArp(PacketContext p, ScanContext ctx)
    {
        var ip = p.Arp!.SenderProtocolAddress;
        if (ip.Equals(IPAddress.Any) || !IPv4Util.IsUsableHost(ip)) return;

        var mac = p.Arp!.SenderHardwareAddress.GetAddressBytes();
        if (!MacUtil.IsUsableDeviceMac(mac)) return;
        var macText = MacUtil.Format(mac);

        // Our own verification collector: every answer to our probes.
        if (_verifying.TryGetValue(ip, out var collector))
            collector.TryAdd(macText, 0);

        // Someone uses our own address.
        if (ctx.Adapter.IPv4.Any(a => a.Address.Equals(ip)) &&
            !mac.AsSpan().SequenceEqual(ctx.OurMac))
        {
            var vendor = ctx.Registry.Snapshot()
                .FirstOrDefault(d => d.Mac == macText)?.Vendor;
            ctx.Health.Report(new HealthIssue
            {
                Key = $"conflict:{ip}",
                Kind = HealthKind.IpConflict,
                Title = $"IP conflict on {ip}: this laptop's own address",
                Detail = $"{macText}{(vendor is null ? "" : $" ({vendor})")} also uses {ip}, " +
                         $"the address of this laptop. Expect dropped connections.",
                Ip = ip,
                Macs = [macText, ctx.Adapter.MacText],
            });
            return;
        }

        // Record the claim.
        var claims = _claims.GetOrAdd(ip, _ => new());
        // Stored after the own-address check, so a device that takes our own address is never
        // recorded as a claimant here.
        claims[macText] = DateTime.Now;

        // Check for conflict: at least two recent claimants.
        if (!IsSuspect(ip, ctx)) return;

        var now = DateTime.Now;
        // At most one verification or passive report per address every 60 s, however many ARP
        // frames arrive.
        if (!_lastVerify.TryGetValue(ip, out var last) || now - last > ReverifyAfter)
        {
            // Stamped before queueing, so a burst of ARP frames during verification does not queue
            // the same address again.
            _lastVerify[ip] = now;
            if (ctx.Options.PassiveOnly)
            {
                // Passive mode: report an unverified suspicion so it is visible.
                ReportConflict(ctx, ip, Claimants(ip, ctx), verified: false);
            }
            else
            {
                // Verification is done on the background verifier, never on the capture thread,
                // because it waits about two seconds.
                _verifyQueue.Add(ip);
            }
        }
    }

    /// <summary>Recent distinct claimants of an address, with routing MACs filtered out.</summary>
    internal List<string> Claimants(IPAddress ip, ScanContext ctx)
    {
        if (!_claims.TryGetValue(ip, out var claims)) return [];
        var now = DateTime.Now;
        // A claimant counts only if seen within the last 5 minutes; an address with no record
        // gives an empty list.
        return DistinctDevices(
            claims.Where(kv => now - kv.Value < ClaimWindow).Select(kv => kv.Key), ctx);
    }

    /// <summary>True when the address has been claimed by at least two distinct devices.</summary>
    private bool IsSuspect(IPAddress ip, ScanContext ctx)
        => Claimants(ip, ctx).Count >= 2;

    /// <summary>
    /// Reduces a set of claiming MAC addresses to one per device: unparseable
    /// MACs, proxy-ARP MACs, MACs that claim many addresses and sibling MACs of
    /// a device already listed are dropped.
    /// </summary>
    internal List<string> DistinctDevices(IEnumerable<string> macs, ScanContext ctx)
    {
        var list = new List<string>();
        foreach (var mac in macs)
        {
            var bytes = MacUtil.Parse(mac);
            if (bytes is null) continue;
            if (ctx.Registry.IsProxyArpMac(bytes)) continue; // routing MAC
            if (ClaimsManyAddresses(mac)) continue; // answers for many addresses
            // Only the first MAC of a sibling group is kept, so one device with several interfaces
            // counts as one claimant.
            if (list.Any(r => DeviceRegistry.AreSiblingMacs(MacUtil.Parse(r), bytes))) continue;
            list.Add(mac);
        }
        return list;
    }

    /// <summary>
    /// True when the MAC has claimed more than 16 addresses.
    /// A real device claims at most a few addresses. Threshold chosen to exceed that.
    /// </summary>
    private bool ClaimsManyAddresses(string mac)
        => _claims.Count(kv => kv.Value.ContainsKey(mac)) > 16;

    private void ReportConflict(ScanContext ctx, IPAddress ip, List<string> macs, bool verified)
    {
        // Enrich each claimant with a manufacturer so the card says something better than
        // a bare MAC address.
        var snap = ctx.Registry.Snapshot();
        string Describe(string mac)
        {
            var d = snap.FirstOrDefault(x => x.Mac == mac);
            // Brand wins over vendor; a private MAC without either is labelled as such. Example
            // result: "aa:bb:..:01 (Acme, printer)".
            var vendor = d?.Brand ?? d?.Vendor ?? (d?.IsPrivateMac == true ? "private MAC" : null);
            var name = d?.Name ?? d?.Model;
            return mac + (vendor is null ? "" : $" ({vendor}{(name is null ? "" : $", {name}")})");
        }

        ctx.Health.Report(new HealthIssue
        {
            Key = $"conflict:{ip}",
            Kind = HealthKind.IpConflict,
            Title = $"IP conflict on {ip}" + (verified ? "" : " (not verified: passive only)"),
            Detail = $"{macs.Count} devices use {ip}: " +
                     string.Join("; ", macs.Select(Describe)) +
                     ". Expect dropped connections until one of them moves.",
            Ip = ip,
            Macs = macs,
        });
    }

    // ----- storms and loops ---------------------------------------------------

    private void CountBroadcast(PacketContext p, ScanContext ctx)
    {
        var now = Environment.TickCount64;
        string? loopSource = null;
        ushort loopEtherType = 0;
        int loopCount = 0;
        bool storm = false;
        int framesLastSecond = 0;

        lock (_dupLock)
        {
            // Second boundary handling.
            if (now - _secondStart >= 1000)
            {
                // Runs only on the first broadcast after a second has passed, so a quiet gap of
                // several seconds still counts as one second and may leave the streak unbroken.
                _stormSeconds = _broadcastThisSecond >= StormFramesPerSecond ? _stormSeconds + 1 : 0;
                // The count of the second just finished, captured for the report text before it is
                // reset.
                framesLastSecond = _broadcastThisSecond;
                // Equality makes the report fire once when the streak reaches three seconds; it
                // fires again only after the streak breaks and builds up anew.
                storm = _stormSeconds == StormSeconds;
                _broadcastThisSecond = 0;
                _secondStart = now;
            }
            _broadcastThisSecond++;

            // Duplicate window.
            if (now - _dupWindowStart >= 1000) { _dups.Clear(); _dupWindowStart = now; }
            var hash = Fnv(p.Data);
            _dups.TryGetValue(hash, out var e);
            // Count starts at 1 for a new hash; source and EtherType are overwritten by the newest
            // copy.
            e = (e.Count + 1, e.Count == 0 ? now : e.FirstTickMs,
                MacUtil.Format(p.SourceMac), p.EtherTypeOrLength);
            _dups[hash] = e;
            if (e.Count == DuplicateThreshold)
            {
                loopSource = e.Source;
                loopEtherType = e.EtherType;
                loopCount = e.Count;
            }
        }

        // Health reports are made outside the lock to keep the capture path short.
        if (loopSource is not null)
        {
            ctx.Health.Report(new HealthIssue
            {
                Key = "loop:passive",
                Kind = HealthKind.Loop,
                Title = "Possible switching loop",
                Detail = $"The same broadcast frame (type 0x{loopEtherType:X4}, sent by {loopSource}) " +
                         $"arrived {loopCount}+ times within a second. " +
                         "In a loop every broadcast keeps circulating. Look for a cable connecting two " +
                         "switch ports, or two links between switches without loop protection (STP).",
                Macs = [loopSource],
            });
        }

        if (storm)
        {
            ctx.Health.Report(new HealthIssue
            {
                Key = "storm",
                Kind = HealthKind.BroadcastStorm,
                Title = "Broadcast storm",
                Detail = $"About {framesLastSecond:N0} broadcast frames per second for {StormSeconds}+ seconds. " +
                         "Usually a switching loop or a faulty device.",
            });
        }
    }

    private void CountLoopFrame(PacketContext p)
    {
        // Loop-test frames carry the magic and a nonce at offset 20.
        var d = p.Data;
        int off = 20;
        // Needs 20 + 8 magic + 8 nonce = 36 bytes; shorter frames of this EtherType are ignored.
        if (d.Length < off + LoopMagic.Length + 8) return;
        if (!d.AsSpan(off, LoopMagic.Length).SequenceEqual(LoopMagic)) return;
        var nonce = BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(off + LoopMagic.Length));
        _loopTestCopies.AddOrUpdate(nonce, 1, (_, n) => n + 1);
    }

    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        // Started once, on the first active round; it keeps the token of that first call.
        _verifier ??= Task.Run(() => VerifyLoopAsync(ctx, ct), ct);
        // Loop test only every tenth round: it sends frames and waits several seconds.
        if (_round++ % 10 == 0)
            ctx.Log($"Loop test: {await RunLoopTestAsync(ctx, ct)}");
    }

    /// <summary>Sends test frames and counts how many come back.</summary>
    public async Task<string> RunLoopTestAsync(ScanContext ctx, CancellationToken ct)
    {
        // Three random nonces, so copies from an earlier test or another host are not counted in
        // this one.
        var nonces = Enumerable.Range(0, 3).Select(_ => (ulong)Random.Shared.NextInt64()).ToList();
        foreach (var n in nonces)
        {
            ctx.Send(LoopTestFrame(ctx.OurMac, n));
            await Task.Delay(200, ct);
        }
        // Allow time for echo-backs to arrive through the adapter and back.
        await Task.Delay(2500, ct);
        // Highest copy count over the nonces; a few copies without a loop are normal.
        int best = nonces.Max(n => _loopTestCopies.TryGetValue(n, out var c) ? c : 0);
        // Removed after reading so the dictionary does not grow; copies that come back later are
        // added again under the old nonce.
        foreach (var n in nonces) _loopTestCopies.TryRemove(n, out _);

        if (best >= LoopTestThreshold)
        {
            ctx.Health.Report(new HealthIssue
            {
                Key = "loop:test",
                Kind = HealthKind.Loop,
                Title = "Switching loop detected (loop test)",
                Detail = $"A test frame sent once came back {best} times. Look for a cable connecting " +
                         "two switch ports, or two links between switches without loop protection (STP).",
            });
            return $"loop detected: a test frame came back {best} times.";
        }
        // Clears an earlier loop-test report once a test finds no loop.
        ctx.Health.Resolve("loop:test");
        // One copy is only our own send; two or three show echoes below the threshold.
        return best <= 1
            ? "no loop found."
            : $"no loop found ({best} copies seen, normal on Wi-Fi).";
    }

    internal static byte[] LoopTestFrame(byte[] ourMac, ulong nonce)
    {
        // Minimum-size broadcast frame; the magic and nonce follow the loopback header.
        var f = new byte[60];
        PacketBuilder.BroadcastMac.CopyTo(f, 0);
        ourMac.CopyTo(f, 6);
        f[12] = 0x90; f[13] = 0x00;      // Ethertype 0x9000 (loopback)
        f[16] = 1;                       // function: reply; remaining octets zero
        LoopMagic.CopyTo(f, 20);
        // The nonce takes bytes 28 to 35, matching the offset CountLoopFrame reads.
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(20 + LoopMagic.Length), nonce);
        return f;
    }

    // ----- IP conflict verification ------------------------------------------

    private async Task VerifyLoopAsync(ScanContext ctx, CancellationToken ct)
    {
        // A failed probe or report ends only this pass; the loop starts again with the next
        // queued address, so later conflicts are still verified.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                foreach (var ip in _verifyQueue.GetConsumingEnumerable(ct))
                {
                    // Registered before the first probe so no answer is missed; the same dictionary is
                    // read after it is removed.
                    var answers = _verifying[ip] = new();
                    try
                    {
                        // Two probes 400 ms apart so a sleeping device gets a second
                        // chance; the answers are collected in HandleArp.
                        ctx.Send(PacketBuilder.ArpRequest(ctx.OurMac, IPAddress.Any, ip));
                        await Task.Delay(400, ct);
                        ctx.Send(PacketBuilder.ArpRequest(ctx.OurMac, IPAddress.Any, ip));
                        await Task.Delay(1500, ct);
                    }
                    finally { _verifying.TryRemove(ip, out _); }

                    var macs = DistinctDevices(answers.Keys, ctx);
                    // Unlike the passive check, only devices that answered now count, so a claimant
                    // that has left clears the conflict.
                    if (macs.Count >= 2) ReportConflict(ctx, ip, macs, verified: true);
                    else ctx.Health.Resolve($"conflict:{ip}");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ctx.Log($"Network health: {ex.Message}"); }
        }
    }

    private static ulong Fnv(byte[] data)
    {
        ulong h = 14695981039346656037;
        foreach (var b in data) { h ^= b; h *= 1099511628211; }
        return h;
    }
}
