using System.Collections.Concurrent;
using System.Net;
using NetFinder.Core.Capture;

namespace NetFinder.Core.Reach;

/// <summary>Asks "whose address is this?" before we take one: any ARP packet from another
/// station that claims a candidate address means that address is taken.</summary>
public static class ArpProber
{
    public static async Task<HashSet<IPAddress>> FindInUseAsync(
        AdapterInfo adapter, IReadOnlyCollection<IPAddress> candidates, TimeSpan wait,
        CancellationToken ct = default)
    {
        // Used as a set; the capture callback runs apart from the sending loop.
        var answered = new ConcurrentDictionary<IPAddress, byte>();
        using var session = CaptureSession.Open(adapter, "arp");
        session.PacketArrived += p =>
        {
            // Our own requests would otherwise mark every candidate as taken.
            if (p.Arp is null || p.SourceMac.AsSpan().SequenceEqual(adapter.Mac)) return;
            IPAddress sender = p.Arp.SenderProtocolAddress;
            if (candidates.Contains(sender)) answered.TryAdd(sender, 0);
            // ARP Probe (RFC 5227) has SPA=0.0.0.0: the probed address is in the *target*
            // field. Check both, or Probe-style conflicts go undetected.
            if (sender.Equals(IPAddress.Any) && candidates.Contains(p.Arp.TargetProtocolAddress))
                answered.TryAdd(p.Arp.TargetProtocolAddress, 0);
        };
        session.Start();
        // Two rounds, each waiting half, so the total is about wait, e.g. 2 s gives 1 s per round.
        for (int round = 0; round < 2; round++)
        {
            foreach (IPAddress target in candidates)
                session.Send(PacketBuilder.ArpRequest(adapter.Mac, IPAddress.Any, target));
            await Task.Delay(wait / 2.0, ct);
        }
        return [.. answered.Keys];
    }
}
