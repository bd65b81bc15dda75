using System.Collections.Concurrent;
using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Unconfigured devices often sit on well-known default addresses from the catalogue.
/// This plugin ARPs for those addresses and reports the devices that answer.
/// </summary>
public sealed class DefaultIpProbePlugin : IDiscoveryPlugin
{
    public string Name => "Default-IP probe";

    // Addresses seen as the sender of an ARP frame.
    private readonly ConcurrentDictionary<IPAddress, byte> _answered = new();

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        if (p.Arp == null) return;
        var sender = p.Arp.SenderProtocolAddress;
        if (!sender.Equals(IPAddress.Any)) _answered.TryAdd(sender, 0);

        // Only replies become device reports; requests just mark the address as taken.
        if (p.Arp.Operation != PacketDotNet.ArpOperation.Response) return;
        // Replies from addresses outside the catalogue are left to other plugins.
        if (!IsProbeTarget(sender, ctx)) return;

        // A device answered from one of the default addresses: report it.
        ctx.Report(new DeviceObservation
        {
            Mac = p.Arp.SenderHardwareAddress.GetAddressBytes(),
            IPv4 = sender,
            Source = "Default IP"
        });
    }

    /// <summary>Is <paramref name="ip"/> one of the catalogue's default addresses?</summary>
    private static bool IsProbeTarget(IPAddress ip, ScanContext ctx) =>
        ctx.Brands.ProbeIps.Contains(ip);

    /// <summary>
    /// Sends ARP requests for the catalogue's default addresses, first with 0.0.0.0 as the
    /// SENDER, then from a safe sender address on the target's subnet.
    /// </summary>
    public async Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
    {
        var targets = ctx.Brands.ProbeIps.ToList();
        if (targets.Count == 0) return;

        // A few more rounds, but only for the addresses that still did not answer —
        // answered addresses drop out automatically. Stops early once all answered.
        for (int round = 0; round < 3; round++)
        {
            var pending = targets.Where(t => !_answered.ContainsKey(t)).ToList();
            if (pending.Count == 0) break;

            await Pacer.SendAsync(ctx, pending.Select(t => PacketBuilder.ArpRequest(
                ctx.OurMac, IPAddress.Any, t)), ct);

            // wait so the answers can come back, rounds stay short
            await Task.Delay(700, ct);

            // second wave: for targets that did not answer yet, ask again with a sender
            // address inside the target's subnet.
            var second = new List<byte[]>();
            foreach (var t in pending.Where(t => !_answered.ContainsKey(t)))
            {
                // Addresses already seen answering are passed as taken, so no live host's address
                // is borrowed as sender.
                var sender = ctx.SafeSenderFor(t, ip => _answered.ContainsKey(ip));
                // Targets with no free sender in their subnet are skipped this round.
                if (sender != null) second.Add(PacketBuilder.ArpRequest(ctx.OurMac, sender, t));
            }
            await Pacer.SendAsync(ctx, second, ct);

            await Task.Delay(1300, ct);
        }
    }

    /// <summary>The same /24 as <paramref name="target"/>, but with the given host octet.</summary>
    internal static IPAddress SenderInSlash24(IPAddress target, byte host)
    {
        // If the target already has that host octet, 248 is used instead, or 247 when the octet is
        // 248 itself, so the sender never equals the target.
        if (target.GetAddressBytes()[3] == host)
            host = host == 248 ? (byte)247 : (byte)248;
        return Net.IPv4Util.WithHost(target, host);
    }
}
