using System.Diagnostics;

namespace NetFinder.Core.Capture;

/// <summary>
/// Token bucket with sub-millisecond resolution; <see cref="Acquire"/>
/// blocks instead of dropping, so the configured rate *is* the throughput.
/// Bursts of up to 50 ms worth of tokens are allowed.
/// </summary>
public sealed class RateLimiter
{
    private readonly double _perSecond, _burst;
    private double _tokens, _last;
    private volatile bool _closed;
    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public double PerSecond => _perSecond;

    /// <param name="perSecond">Sustained frames/second.</param>
    public RateLimiter(double perSecond)
    {
        // Rates below 1 are raised to 1 so that refill always moves forward.
        _perSecond = Math.Max(1, perSecond);
        // For example 500/s gives a burst of 25 tokens; the minimum burst is 1 token.
        _burst = Math.Max(1, _perSecond / 20);                  // 50 ms of bursting
        // Starts full, so the first burst goes out at once.
        _tokens = _burst;
    }

    /// <returns>False if the bucket closed mid-wait.</returns>
    public bool Acquire()
    {
        while (!_closed)
        {
            lock (_lock)
            {
                var now = _clock.Elapsed.TotalSeconds;
                _tokens = Math.Min(_burst, _tokens + (now - _last) * _perSecond);
                _last = now;
                if (_tokens >= 1) { _tokens--; return true; }
            }
            // Sleeps outside the lock so other senders and Close are not held up; a token wait can
            // run about 5 ms over.
            Thread.Sleep(5);
        }
        return false;
    }

    public void Close() => _closed = true;
}
