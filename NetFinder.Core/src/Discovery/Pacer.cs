namespace NetFinder.Core.Discovery;

/// <summary>
/// Rate-limited sending: packets go out in small bursts with short pauses so the
/// network (and the rest of the LAN) is not flooded.
/// </summary>
public static class Pacer
{
    public const int BurstSize = 32;

    /// <summary>
    /// Sends <paramref name="frames"/> one at a time. Pauses every
    /// <paramref name="burst"/> frames, so the packets go out in bursts instead of all
    /// at once — a gentle approach to not flood the network. The capture also enforces
    /// a hard per-second ceiling.
    /// </summary>
    public static async Task SendAsync(ScanContext ctx, IEnumerable<byte[]> frames,
        CancellationToken ct, int burst = BurstSize)
    {
        int n = 0;
        foreach (var frame in frames)
        {
            ct.ThrowIfCancellationRequested();
            ctx.Send(frame);
            // With the default burst of 32, 100 frames pause after frames 32, 64 and 96; the final
            // 4 go out without a pause.
            if (++n % burst == 0)
                await Task.Delay(10, ct);   // a short pause after a full burst
        }
    }
}
