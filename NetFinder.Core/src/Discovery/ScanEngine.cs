using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Vendor;

namespace NetFinder.Core.Discovery;

/// <summary>
/// Runs a scan: opens the capture, starts every discovery plugin, and repeats the active
/// discovery while we listen passively. Can be stopped and started again from scratch.
/// </summary>
public sealed class ScanEngine : IDisposable
{
    private readonly DeviceRegistry _registry;
    private readonly Func<BrandCatalog> _brands;
    private readonly Action<string> _log;
    private readonly Func<IReadOnlyList<IDiscoveryPlugin>> _pluginFactory;
    private readonly Health.HealthBoard _health;
    /// <summary>Named health issues reported by the running scan.</summary>
    public Health.HealthBoard Health => _health;

    private CaptureSession? _capture;
    private CancellationTokenSource? _cts;
    private Task? _activeLoop;
    private ScanContext? _ctx;
    private IReadOnlyList<IDiscoveryPlugin> _plugins = [];

    public ScanEngine(DeviceRegistry registry, Func<BrandCatalog> brands, Action<string> log,
        Func<IReadOnlyList<IDiscoveryPlugin>>? pluginFactory = null,
        Health.HealthBoard? health = null)
    {
        _health = health ?? new Health.HealthBoard();
        _registry = registry;
        _brands = brands;
        _log = log;
        _pluginFactory = pluginFactory ?? CreateDefaultPlugins;
    }

    /// <summary>The plugins a scan runs, in order.</summary>
    public static IReadOnlyList<IDiscoveryPlugin> CreateDefaultPlugins() =>
        [
            new Plugins.RouterAddressProbePlugin(),
            new Plugins.PassiveListenerPlugin(),
            new Plugins.LldpCdpPlugin(),
            new Plugins.Ipv6SweepPlugin(),
            new Plugins.MndpPlugin(),
            new Plugins.UbiquitiPlugin(),
            new Plugins.DefaultIpProbePlugin(),
            new Plugins.SubnetSweepPlugin(),
            new Plugins.RangeHuntPlugin(),
            new Plugins.HealthPlugin()
        ];

    /// <summary>Is a scan running right now?</summary>
    public bool IsRunning => _capture != null;

    /// <summary>When the running scan started; null when stopped.</summary>
    public DateTime? StartedAt { get; private set; }

    /// <summary>Starts the scan. <paramref name="options"/> select which discovery methods run.</summary>
    public void Start(AdapterInfo adapter, ScanOptions options)
    {
        if (IsRunning) throw new InvalidOperationException("A scan is already running.");
        // The adapter is re-read so addresses, gateways and DHCP servers reflect the current
        // state, not the one the caller held.
        adapter = AdapterService.Refresh(adapter);   // fresh IPv4/gateway/DHCP servers
        // Our own MAC is ignored by the registry so our probes never show up as a device.
        _registry.Ignore(adapter.Mac);
        var brands = _brands();
        // Wireless adapters get their own, separate rate ceilings from the catalogue.
        int maxPps = adapter.IsWireless ? brands.File.MaxPacketsPerSecondWifi : brands.File.MaxPacketsPerSecond;
        int maxUni = adapter.IsWireless ? brands.File.MaxUnicastPerSecondWifi : brands.File.MaxUnicastPerSecond;
        var capture = CaptureSession.Open(adapter, CaptureSession.DefaultFilter, maxPps, maxUni);
        // The shared board is injected so issues survive Stop and Start and the engine's Health
        // property sees them.
        var ctx = new ScanContext(adapter, _registry, brands, options, capture.Send, _log)
        { Health = _health };
        _ctx = ctx;
        // A fresh plugin set per Start keeps per-scan state such as answered addresses from
        // leaking into the next scan.
        var plugins = _plugins = _pluginFactory();
        capture.PacketArrived += p =>
        {
            // Our own frames go only to own-frame observers and never to OnPacket, so plugins do
            // not record us as a device.
            if (ctx.IsFromUs(p))   // our own probe/discovery → only interested in the loop-test beacon
            {
                foreach (var obs in plugins.OfType<IOwnFrameObserver>())
                    try { obs.OnOwnPacket(p, ctx); } catch (Exception ex) { _log($"{((IDiscoveryPlugin)obs).Name}: {ex.Message}"); }
                return;
            }
            // One failing plugin is logged and skipped so the others still see every packet.
            foreach (var plugin in plugins)
                try { plugin.OnPacket(p, ctx); }
                catch (Exception ex) { _log($"{plugin.Name}: {ex.Message}"); }
        };
        // Capture starts before _capture is set, so IsRunning only turns true once packets can
        // arrive.
        capture.Start();
        _capture = capture;
        StartedAt = DateTime.Now;
        _log($"Listening on {adapter.FriendlyName} ({adapter.MacText}), sending at most " +
             $"{capture.MaxPacketsPerSecond:0} packets/s{(capture.Promiscuous ? "" : ", promiscuous mode not available")}");

        _cts = new CancellationTokenSource();
        // In passive mode no active loop is started, so FirstRoundCompleted is never raised.
        if (!options.PassiveOnly)
            _activeLoop = Task.Run(() => ActiveLoopAsync(ctx, _cts.Token));
        else
            _log("Passive only: no packets are sent.");
    }

    private async Task ActiveLoopAsync(ScanContext ctx, CancellationToken ct)
    {
        bool first = true;
        while (!ct.IsCancellationRequested)
        {
            // All plugins run in parallel; each may need several seconds.
            var tasks = _plugins.Select(p => Task.Run(async () =>
            {
                // Cancellation is swallowed per plugin so Stop does not surface as an error in the
                // log.
                try { await p.RunActiveAsync(ctx, ct); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _log($"{p.Name}: {ex.Message}"); }
            }, ct)).ToList();
            try { await Task.WhenAll(tasks); } catch (OperationCanceledException) { }

            // FirstRoundCompleted fires after the first pass only, even though the loop keeps
            // repeating.
            if (first)
            {
                first = false;
                FirstRoundCompleted?.Invoke();
            }

            // pause between passes, then repeat while we keep listening passively
            try
            {
                await Task.Delay(ctx.Options.ActiveRepeatInterval, ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Runs the loop test on the running scan; returns a message instead when no scan is running or the scan is passive only.</summary>
    public async Task<string> RunLoopTestAsync(CancellationToken ct = default)
    {
        // The loop test needs a running scan with a HealthPlugin in its plugin set; otherwise the
        // text is returned instead of running it.
        if (_ctx is not { } ctx || _plugins.OfType<Plugins.HealthPlugin>().FirstOrDefault() is not { } health || !IsRunning)
            return "Start a scan first.";
        if (ctx.Options.PassiveOnly)
            return "The loop test sends 3 test frames, so it does not run in passive-only mode.";
        return await health.RunLoopTestAsync(ctx, ct);
    }

    /// <summary>
    /// Raised once, as soon as the first round of active discovery has finished — the
    /// scan keeps running afterwards.
    /// </summary>
    public event Action? FirstRoundCompleted;

    /// <summary>Stops the scan and closes the capture.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        // The wait is capped at 3 seconds so Stop does not hang on a slow plugin; any error while
        // waiting is ignored.
        try { _activeLoop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        // The capture is closed even if the active loop is still finishing, so late sends from it
        // may fail.
        _capture?.Dispose();
        _capture = null;
        _activeLoop = null;
        _cts?.Dispose();
        _cts = null;
        StartedAt = null;
    }

    public void Dispose() => Stop();
}
