using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetFinder.App.Windows;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery;
using NetFinder.Core.Health;
using NetFinder.Core.Net;
using NetFinder.Core.Reach;
using NetFinder.Core.Vendor;

namespace NetFinder.App.ViewModels;

/// <summary>
/// The one brain of the window. The UI only binds to this.
///
/// Flush rule: the UI is updated at most four times a second (a timer), so hundreds
/// of discovered devices never flood the window. Capture threads only drop the latest
/// snapshot of each device into a pending area.
///
/// Reach rule: the app never changes the laptop's IP addresses unless the user
/// opens "Laptop IP settings" and asks to. Reaching a device uses spare addresses of the
/// device's own range, added on top of what the laptop already has (see DeviceRelay).
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public const string WebsiteUrl = "https://garviria.co.za";

    private readonly AppSettings _settings;
    private readonly DeviceRegistry _registry;
    private readonly ScanEngine _engine;
    private readonly TempIpManager _tempIps;
    private OuiDatabase _oui;
    private BrandCatalog _brands;
    private readonly DispatcherTimer _flushTimer;
    private readonly DispatcherTimer _clockTimer;

    /// <summary>
    /// Written from capture threads via DeviceChanged; keyed by MAC so only the newest snapshot per
    /// device survives until the next Flush.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSnapshot> _pending = new();
    /// <summary>
    /// Removals are queued apart from changes so Flush can drop a MAC's pending snapshot before
    /// adding rows, and a removed device is not brought back by a late update.
    /// </summary>
    private readonly ConcurrentQueue<string> _removed = new();

    // One row per MAC, except devices that answered from several subnets: those get one
    // row per site (they are genuinely multi-homed: usually the backup link of the pair).
    private readonly Dictionary<string, DeviceRowViewModel> _rows = new();
    /// <summary>
    /// MAC to the row keys it owns in _rows; its Count is the device count shown, so a multi-homed
    /// device with two rows still counts once.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _rowKeysByMac = new();

    public ObservableCollection<AdapterInfo> Adapters { get; } = new();
    public ObservableCollection<DeviceRowViewModel> Devices { get; } = new();
    public ListCollectionView DevicesView { get; }
    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<HealthIssue> Issues { get; } = new();

    /// <summary>Network health issues reported by the scan engine.</summary>
    private readonly HealthBoard _health = new();

    /// <summary>Open relays, one per device IP reached from another range.</summary>
    private readonly Dictionary<string, DeviceRelay> _relays = new();

    /// <summary>Where the original adapter settings are remembered so they can be put back.</summary>
    private readonly OriginalSettingsStore _originalSettings =
        new(Path.Combine(AppPaths.DataDir, "original-adapter-settings.json"));

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private AdapterInfo? _selectedAdapter;

    /// <summary>
    /// Snapshot taken when the scan starts. The adapter keeps acquiring DHCP and
    /// link-local addresses while we work (especially in fitting rooms, where DHCP is
    /// slow): capture keeps using the snapshot the handle was opened with, but the
    /// packets we SEND must come from an address that exists NOW, otherwise Windows
    /// answers "requested address not valid in its context" and the probes die.
    /// </summary>
    [ObservableProperty]
    private AdapterInfo? _currentAdapter;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenWebCommand), nameof(OpenWebHttpsCommand),
        nameof(ReachCommand), nameof(PingCommand), nameof(PortCheckCommand),
        nameof(CopyIpCommand), nameof(CopyMacCommand), nameof(CopyAllCommand),
        nameof(WinBoxCommand), nameof(SetIpForDeviceRangeCommand))]
    private DeviceRowViewModel? _selectedDevice;

    /// <summary>True while capture threads are running.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(StopCommand))]
    private bool _isScanning;

    [ObservableProperty]
    private bool _passiveOnly;

    [ObservableProperty]
    private bool _deepSweep;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _showHealth;

    private ScanOptions? _lastOptions;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _statusText = "Pick the adapter plugged into the router, then press Scan.";

    [ObservableProperty]
    private string _durationText = "";

    [ObservableProperty]
    private string _adapterIpsText = "";

    [ObservableProperty]
    private string _deviceCountText = "0 devices";

    [ObservableProperty]
    private string _tempIpText = "";

    [ObservableProperty]
    private string _detailsText = "";

    [ObservableProperty]
    private string _toolOutput = "";

    [ObservableProperty]
    private string _vendorDbText = "";

    [ObservableProperty]
    private string _healthToggleText = "Network health";

    [ObservableProperty]
    private string _issueCountText = "";

    [ObservableProperty]
    private string _loopTestResult = "";

    private DateTime? _scanStarted;
    private DateTime? _scanEnded;
    private int _tick;

    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
        _oui = OuiDatabase.Load(AppPaths.OuiUpdateDir);
        _brands = BrandCatalog.LoadOrCreate(AppPaths.BrandsFile, AddLog);
        _registry = new DeviceRegistry(() => _oui, () => _brands);
        _registry.DeviceChanged += s => _pending[s.Mac] = s;
        _registry.DeviceRemoved += mac => _removed.Enqueue(mac);
        _engine = new ScanEngine(_registry, () => _brands, AddLog, health: _health);
        _health.Changed += issue => Dispatch(() => OnHealthChanged(issue));
        _engine.FirstRoundCompleted += () => Dispatch(() =>
            StatusText = $"First round of probes done: {_rowKeysByMac.Count} device(s). Still listening; probes repeat every 30 s.");

        _tempIps = new TempIpManager(AppPaths.TempIpStateFile, AddLog);

        DevicesView = new ListCollectionView(Devices);
        DevicesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DeviceRowViewModel.GroupLabel)));
        DevicesView.SortDescriptions.Add(new SortDescription(nameof(DeviceRowViewModel.GroupOrder), ListSortDirection.Ascending));
        DevicesView.SortDescriptions.Add(new SortDescription(nameof(DeviceRowViewModel.GroupSort), ListSortDirection.Ascending));
        DevicesView.SortDescriptions.Add(new SortDescription(nameof(DeviceRowViewModel.IpSort), ListSortDirection.Ascending));
        DevicesView.IsLiveGrouping = true;
        DevicesView.IsLiveSorting = true;
        DevicesView.IsLiveFiltering = true;
        foreach (var p in new[] { nameof(DeviceRowViewModel.GroupLabel) }) DevicesView.LiveGroupingProperties.Add(p);
        foreach (var p in new[] { nameof(DeviceRowViewModel.GroupOrder), nameof(DeviceRowViewModel.GroupSort), nameof(DeviceRowViewModel.IpSort) })
            DevicesView.LiveSortingProperties.Add(p);
        DevicesView.LiveFilteringProperties.Add(nameof(DeviceRowViewModel.Snapshot));
        DevicesView.Filter = o => o is DeviceRowViewModel r && r.Matches(SearchText);

        _flushTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => Flush(), Dispatcher.CurrentDispatcher);
        _clockTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Clock(), Dispatcher.CurrentDispatcher);
        _flushTimer.Start();
        _clockTimer.Start();

        VendorDbText = $"Vendor database: {_oui.Count:N0} prefixes ({_oui.SourceDescription})";
        AddLog($"Vendor database: {_oui.Count:N0} prefixes ({_oui.SourceDescription}).");
        AddLog($"Brands: {_brands.File.Brands.Count} brands, {_brands.ProbeIps.Count} IPs to probe, from {_brands.LoadedFrom}.");
        UpdateTempIpText();
    }

    /// <summary>Runs once at start-up, in the background, while the window is already shown.</summary>
    public async Task InitializeAsync()
    {
        // Temporary IPs from a crashed session are removed before adapters are listed, so the
        // adapter list does not show them.
        if (_tempIps.HasLeftovers)
        {
            AddLog("Removing temporary IPs left over from a previous session...");
            var leftover = await _tempIps.RemoveAllAsync();
            AddLog(leftover > 0 ? $"Removed {leftover} leftover temporary IP(s)." : "No leftover IPs were still present.");
            UpdateTempIpText();
        }

        RefreshAdapters();

        // If a previous session changed the laptop's IP settings and ended without putting
        // them back (power cut, killed from Task Manager), offer to put them back now.
        var saved = _originalSettings.Load();
        // A stored original at start-up means an earlier session changed the settings and never
        // restored them.
        if (saved is not null)
        {
            var (savedAdapterId, savedName, savedSettings) = saved.Value;
            var ask = MessageBox.Show(
                $"This app changed the IP settings of {savedName} earlier.\n\n" +
                $"Put back the original settings ({savedSettings.Describe()})?",
                "Laptop IP settings", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask == MessageBoxResult.Yes)
            {
                try { await AdapterSettingsViewModel.RestoreOriginalAsync(_originalSettings, AddLog); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Laptop IP settings", MessageBoxButton.OK, MessageBoxImage.Warning); }
                // Listed again because a restore changes the adapter's addresses.
                RefreshAdapters();
            }
        }
    }

    /// <summary>
    /// Called when the window is closing. Returns false when the user cancelled the close
    /// (so the laptop is not reconfigured behind their back).
    /// </summary>
    public bool ConfirmClose()
    {
        var saved = _originalSettings.Load();
        // No stored original means this app changed no adapter settings, so the close needs no
        // question.
        if (saved is null) return true;  // nothing changed by this app
        var (_, name, settings) = saved.Value;
        var r = MessageBox.Show(
            $"You changed the IP settings of {name} with this app.\n\n" +
            $"Yes: put back the original settings ({settings.Describe()}).\n" +
            $"No: keep the new settings.",
            "Laptop IP settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) return false;
        if (r == MessageBoxResult.Yes)
        {
            try
            {
                // Run on the thread pool and wait, because the window is closing and cannot await;
                // waiting on the UI thread's own context could deadlock. After 30 s the close goes
                // on whether or not the restore finished.
                Task.Run(() => AdapterSettingsViewModel.RestoreOriginalAsync(_originalSettings, AddLog)).Wait(TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                // Wait wraps failures in an AggregateException, so the inner message is the useful
                // one.
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Laptop IP settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            // Choosing No clears the stored original, so the next start does not offer to restore
            // it again.
            _originalSettings.Clear();  // the user accepted the change: forget the original
        }
        return true;
    }

    public void Shutdown()
    {
        // Each shutdown step is guarded so a failure in one does not stop the temporary IPs being
        // removed and the settings saved.
        try { _engine.Stop(); } catch { }
        foreach (var r in _relays.Values) { try { r.Dispose(); } catch { } }
        _relays.Clear();
        // If this fails the state file keeps the names: the next start removes them.
        _tempIps.RemoveAllBlocking(TimeSpan.FromSeconds(20));
        _settings.LastAdapterId = SelectedAdapter?.Id;
        _settings.Save();
    }

    // --------------------------------------------------------------------- adapters

    [RelayCommand]
    private void RefreshAdapters()
    {
        // The current selection wins over the saved id, so a refresh keeps the adapter the user is
        // on.
        var previous = SelectedAdapter?.Id ?? _settings.LastAdapterId;
        Adapters.Clear();
        try
        {
            foreach (var a in AdapterService.GetAdapters()) Adapters.Add(a);
        }
        catch (Exception ex)
        {
            AddLog("Could not list adapters: " + ex.Message);
        }

        // Prefer the last adapter used, then a wired adapter that is up.
        var chosen = Adapters.FirstOrDefault(a => a.Id == previous)
                  ?? Adapters.FirstOrDefault(a => a.IsUp && !a.IsVirtual && !a.IsWireless)
                  ?? Adapters.FirstOrDefault(a => a.IsUp && !a.IsVirtual)
                  ?? Adapters.FirstOrDefault();
        // Only assign on a real change: setting SelectedAdapter stops a running scan
        // (OnSelectedAdapterChanged).
        if (chosen != SelectedAdapter) SelectedAdapter = chosen;
        if (Adapters.Count == 0)
            StatusText = "No network adapters found. Check that Npcap is installed and the cable is plugged in.";
    }

    /// <summary>Re-read this adapter's addresses right now (used before every reach/probe).</summary>
    private void RefreshCurrentAdapter()
    {
        if (CurrentAdapter is not null)
            CurrentAdapter = AdapterService.Refresh(CurrentAdapter);
    }

    partial void OnSelectedAdapterChanged(AdapterInfo? value)
    {
        // The capture was opened on the old adapter, so the scan cannot carry on after a switch.
        if (IsScanning) Stop();
        CurrentAdapter = value;
        if (value is not null) _settings.LastAdapterId = value.Id;
    }

    partial void OnCurrentAdapterChanged(AdapterInfo? value)
    {
        AdapterIpsText = value is null
            ? ""
            : value.IPv4.Count == 0
                ? "Adapter has no IPv4"
                : "Adapter: " + string.Join(", ", value.IPv4.Select(a => a.ToString()));
        // Row grouping depends on which addresses the adapter has, so every row is regrouped
        // against the new snapshot.
        foreach (var row in _rows.Values) row.RefreshGroup(value);
    }

    // ------------------------------------------------------------------- scanning

    private bool CanScan() => !IsScanning && SelectedAdapter is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private void Scan()
    {
        // Guard for calls that bypass CanScan.
        if (SelectedAdapter is null) return;

        // Reload brands: brands.json may have been edited since the last scan.
        _brands = BrandCatalog.LoadOrCreate(AppPaths.BrandsFile, AddLog);

        // Everything from the last scan is cleared before the engine starts, so no stale row or
        // health issue mixes with new results.
        _registry.Clear();
        _registry.RefreshVendors();
        _rows.Clear();
        _rowKeysByMac.Clear();
        Devices.Clear();
        _pending.Clear();
        _health.Clear();
        Issues.Clear();
        LoopTestResult = "";
        UpdateHealthText();
        SelectedDevice = null;
        // Send from the addresses the adapter has now, not the ones it had when it was picked.
        RefreshCurrentAdapter();

        try
        {
            _lastOptions = new ScanOptions { PassiveOnly = PassiveOnly, DeepSweep = DeepSweep };
            _engine.Start(CurrentAdapter ?? SelectedAdapter, _lastOptions);
            // Set only after Start succeeds, so a failed start leaves Scan enabled and Stop
            // disabled.
            IsScanning = true;
            _scanStarted = DateTime.Now;
            _scanEnded = null;
            StatusText = PassiveOnly
                ? "Listening (passive only)..."
                : $"Scanning: probing default IPs, IPv6, MNDP, Ubiquiti and your subnet...";
        }
        catch (Exception ex)
        {
            StatusText = "Could not start the scan.";
            AddLog("Scan failed to start: " + ex.Message);
            MessageBox.Show("Could not start capturing on this adapter:\n\n" + ex.Message,
                "Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool CanStop() => IsScanning;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        _engine.Stop();
        IsScanning = false;
        _scanEnded = DateTime.Now;
        StatusText = $"Stopped. {_rowKeysByMac.Count} device(s) found.";
    }

    /// <summary>
    /// Called four times a second by the timer. Take what the capture threads left behind
    /// and add the rows that are missing. One device may end up with several rows: one per
    /// /24 range it answered from (typically two, when a backup router is on the network).
    /// </summary>
    private void Flush()
    {
        // Removals go first: a snapshot still pending for a removed MAC is discarded here,
        // otherwise the loop below would create its rows again.
        while (_removed.TryDequeue(out var removedMac))
        {
            _pending.TryRemove(removedMac, out _);
            if (_rowKeysByMac.Remove(removedMac, out var keys))
                foreach (var key in keys)
                    RemoveRow(key);
        }

        // Nothing pending: return early, but still rewrite the count, since relay changes alter
        // rows without any device change.
        if (_pending.IsEmpty)
        {
            // Relay changes happen without a device changing: keep the count honest.
            DeviceCountText = _rowKeysByMac.Count == 1 ? "1 device" : $"{_rowKeysByMac.Count} devices";
            return;
        }

        // Keys are copied to a list because capture threads keep adding to _pending while this
        // loop runs; anything added meanwhile waits for the next tick.
        foreach (var mac in _pending.Keys.ToList())
        {
            // TryRemove takes the snapshot and frees the slot in one step; a snapshot that arrives
            // after this is kept for the next Flush, not lost.
            if (!_pending.TryRemove(mac, out var s)) continue;

            // One row per /24 range the device answered from. A proxy-ARP device, or one
            // with a single address, gets one row keyed by its MAC.
            var wanted = new List<(string key, IPAddress? ip)>();
            // Proxy-ARP devices answer for many addresses, so splitting them by range would invent
            // rows; they and single-address devices keep one row keyed by the MAC alone.
            if (s.IsProxyArp || s.AllIPv4.Count <= 1)
                wanted.Add((mac, null));
            else
                foreach (var ip in s.AllIPv4
                             .GroupBy(i => i.Slash24Key())
                             .Select(g => g.First()))
                    wanted.Add((DeviceRowViewModel.RowKey(mac, ip), ip));

            // Created on first sight of a MAC so the removal pass below always has a set to work
            // on.
            if (!_rowKeysByMac.TryGetValue(mac, out var rowKeys)) _rowKeysByMac[mac] = rowKeys = new HashSet<string>();

            // Rows for addresses the device no longer answers from
            foreach (var key in rowKeys.Where(k => wanted.All(w => w.key != k)).ToList())
            {
                // Stale keys are collected with ToList first, because rowKeys is changed inside
                // the loop.
                RemoveRow(key);
                rowKeys.Remove(key);
            }

            foreach (var (key, rangeIp) in wanted)
            {
                if (_rows.TryGetValue(key, out var existing))
                {
                    existing.Update(s, CurrentAdapter, rangeIp);
                }
                else
                {
                    existing = new DeviceRowViewModel(s, CurrentAdapter, rangeIp);
                    _rows[key] = existing;
                    rowKeys.Add(key);
                    Devices.Add(existing);
                }
                // Recomputed on every update because the row's address may have changed since the
                // health issue was raised.
                existing.HasConflict = IsConflictIp(existing.IPv4);
                // The details pane only follows the selected row; other rows refresh their details
                // when they are selected.
                if (ReferenceEquals(existing, SelectedDevice)) DetailsText = existing.DetailsText(_brands);
            }
        }

        var n = _rowKeysByMac.Count;
        DeviceCountText = n == 1 ? "1 device" : $"{n} devices";
    }

    private void RemoveRow(string key)
    {
        if (!_rows.Remove(key, out var row)) return;
        // Clear the selection before removing the row so the device tools and details do not
        // keep pointing at a row that is gone.
        if (ReferenceEquals(row, SelectedDevice)) SelectedDevice = null;
        Devices.Remove(row);
    }

    private void Clock()
    {
        if (_scanStarted.HasValue)
        {
            var t = (_scanEnded ?? DateTime.Now) - _scanStarted.Value;
            // Whole minutes, so a scan of over an hour does not wrap back to 00:00.
            DurationText = $"Scan time {(int)t.TotalMinutes:00}:{t:ss}";
        }
        // Every fifth one-second tick, i.e. every 5 s, the "last seen" times are redone instead of
        // touching every row each second.
        if (++_tick % 5 == 0)
            foreach (var row in _rows.Values) row.RefreshTime();
    }

    // --------------------------------------------------------------- device tools

    partial void OnSelectedDeviceChanged(DeviceRowViewModel? value)
    {
        DetailsText = value?.DetailsText(_brands) ?? "";
        ToolOutput = "";
    }

    partial void OnSearchTextChanged(string value)
    {
        DevicesView.Refresh();
    }

    private bool HasIp() => SelectedDevice?.IPv4 is not null;
    private bool HasDevice() => SelectedDevice is not null;

    [RelayCommand(CanExecute = nameof(HasIp))]
    private Task OpenWeb() => OpenWebAsync(SelectedDevice!, https: false);

    [RelayCommand(CanExecute = nameof(HasIp))]
    private Task OpenWebHttps() => OpenWebAsync(SelectedDevice!, https: true);

    /// <summary>
    /// Opens the web page. A device sitting in another IP range never answers our IP: turn
    /// on "Reach" for that range first and the app opens a local address instead, with no
    /// change at all to the laptop's own settings.
    /// </summary>
    private async Task OpenWebAsync(DeviceRowViewModel row, bool https)
    {
        if (row?.IPv4 is null) return;
        // Same-range devices open directly; any other goes through a relay, so the laptop's own
        // settings are never changed.
        if (!row.IsReachable) { await ReachAsync(row, https: https); return; }
        OpenUrl($"{(https ? "https" : "http")}://{row.IPv4}/");
    }

    [RelayCommand(CanExecute = nameof(HasIp))]
    private Task Reach() => ReachAsync(SelectedDevice!);

    // Ports a relay forwards to the device.
    private static readonly int[] RelayPorts = { 80, 443, 8080 };

    private async Task ReachAsync(DeviceRowViewModel row, bool? https = null)
    {
        if (row?.IPv4 is null || CurrentAdapter is null) return;
        var deviceIp = row.IPv4;
        // Without an explicit choice, use https only when the brand's web URL starts with "https";
        // an unknown brand falls back to http.
        var wantHttps = https ?? (_brands.Find(row.Snapshot.Brand)?.WebUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase) ?? false);

        if (row.IsReachable)
        {
            OpenUrl($"{(wantHttps ? "https" : "http")}://{deviceIp}/");
            return;
        }

        try
        {
            IsBusy = true;
            // Relays are keyed by the device IP text and reused, so reaching the same device again
            // opens no new relay or address.
            if (!_relays.TryGetValue(deviceIp.ToString(), out var relay))
            {
                StatusText = $"Connecting to {deviceIp} without changing your network settings...";
                var virtualIp = await PickVirtualIpAsync(deviceIp);
                var started = await DeviceRelay.StartAsync(CurrentAdapter, deviceIp, virtualIp, RelayPorts, AddLog);
                // Another open or reach of this device may have started a relay meanwhile: keep that
                // one and close this, so no relay is left open unlisted.
                if (_relays.TryGetValue(deviceIp.ToString(), out relay)) started.Dispose();
                else _relays[deviceIp.ToString()] = relay = started;
                UpdateTempIpText();
            }
            var url = relay.LocalUrl(wantHttps);
            StatusText = $"Opening {deviceIp} through {url} (this laptop appears to it as {relay.VirtualIp}; your own connection is untouched)." +
                         (wantHttps ? " The browser will warn about the certificate: that is expected." : "");
            OpenUrl(url);
        }
        catch (Exception ex)
        {
            StatusText = $"Could not reach {deviceIp}.";
            AddLog($"Reach {deviceIp}: {ex.Message}");
            MessageBox.Show($"Could not reach {deviceIp}:\n\n{ex.Message}", "Reach this device",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Picks a spare address in the device's own subnet: where its conversation
    /// with us must appear to come from. The device itself, the gateways, known devices,
    /// other relays and any address that answers ARP are skipped.
    /// </summary>
    private async Task<IPAddress> PickVirtualIpAsync(IPAddress target)
    {
        var adapter = CurrentAdapter!;
        var candidates = _brands.File.TempIpHostOctets
            .Where(o => o >= 3 && o <= 253)
            .Distinct()
            .Select(o => target.WithHost((byte)o))
            .Where(ip => !ip.Equals(target)
                      && !adapter.Gateways.Contains(ip)
                      && !_registry.IsIPv4Known(ip)
                      && !_relays.Values.Any(r => r.VirtualIp.Equals(ip)))
            .ToList();
        if (candidates.Count == 0)
            throw new InvalidOperationException("No spare address left to use in that range. Check tempIpHostOctets in brands.json.");

        // The static filters cannot see silent hosts, so the candidates are ARP-probed for 1.2 s
        // and any that answer are skipped.
        var inUse = await ArpProber.FindInUseAsync(adapter, candidates, TimeSpan.FromMilliseconds(1200));
        return candidates.FirstOrDefault(c => !inUse.Contains(c))
               ?? throw new InvalidOperationException("Every spare address tried in that range is in use. Add more to tempIpHostOctets in brands.json.");
    }

    /// <summary>Closes the device connections and removes the temporary IPs.</summary>
    [RelayCommand]
    private async Task RemoveTempIps()
    {
        IsBusy = true;
        try
        {
            var relays = _relays.Count;
            // Relays are disposed before the addresses they use are removed.
            foreach (var r in _relays.Values) r.Dispose();
            _relays.Clear();
            var removed = await _tempIps.RemoveAllAsync();
            RefreshCurrentAdapter();
            UpdateTempIpText();
            StatusText = relays + removed == 0
                ? "Nothing to close."
                : $"Closed {relays} device connection(s)" + (removed > 0 ? $" and removed {removed} old temporary IP(s)." : ".");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(HasIp))]
    private async Task Ping()
    {
        var row = SelectedDevice;
        if (row?.IPv4 is null) return;
        ToolOutput = $"Pinging {row.IPv4}...";
        ToolOutput = await DeviceTools.PingAsync(row.IPv4);
    }

    [RelayCommand(CanExecute = nameof(HasIp))]
    private async Task PortCheck()
    {
        var row = SelectedDevice;
        if (row?.IPv4 is null) return;
        var ports = _brands.File.PortCheckPorts;
        ToolOutput = $"Checking ports {string.Join(", ", ports)} on {row.IPv4}...";
        var open = await DeviceTools.CheckPortsAsync(row.IPv4, ports, TimeSpan.FromSeconds(2));
        ToolOutput = open.Count == 0
            ? "No open ports among " + string.Join(", ", ports) + "." +
              (row.IsReachable ? "" : "\nThe device is on another IP range: use 'Reach this device' first.")
            : "Open: " + string.Join(", ", open.Select(DeviceTools.PortLabel));
    }

    [RelayCommand(CanExecute = nameof(HasIp))]
    private void CopyIp() => Copy(SelectedDevice?.IPv4?.ToString());

    [RelayCommand(CanExecute = nameof(HasDevice))]
    private void CopyMac() => Copy(SelectedDevice?.Mac);

    [RelayCommand(CanExecute = nameof(HasDevice))]
    private void CopyAll() => Copy(SelectedDevice?.DetailsText(_brands));

    private bool CanWinBox() => SelectedDevice?.IsMikroTik == true;

    /// <summary>
    /// MikroTik only. The path is remembered from the first time, so this never asks
    /// for it twice.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWinBox))]
    private void WinBox()
    {
        var row = SelectedDevice;
        if (row is null) return;

        var path = FindWinBox();
        if (path is null)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Where is WinBox?",
                Filter = "WinBox|winbox*.exe;WinBox*.exe|Programs|*.exe",
            };
            if (dlg.ShowDialog() != true) return;
            path = dlg.FileName;
            _settings.WinBoxPath = path;
            _settings.Save();
        }

        try
        {
            // The MAC is handed to WinBox, so it can connect at layer 2 even when the device's IP
            // range is not reachable.
            Process.Start(new ProcessStartInfo(path, row.Mac) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start WinBox: " + ex.Message, "WinBox", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private string? FindWinBox()
    {
        // The stored path is used only while the file still exists; otherwise the usual install
        // places are searched.
        if (!string.IsNullOrEmpty(_settings.WinBoxPath) && File.Exists(_settings.WinBoxPath))
            return _settings.WinBoxPath;

        return new[]
        {
            Path.Combine(AppPaths.ExeDir, "winbox64.exe"),
            Path.Combine(AppPaths.ExeDir, "winbox.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         "MikroTik", "WinBox", "WinBox.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WinBox", "WinBox.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", "WinBox", "WinBox.exe"),
        }.FirstOrDefault(File.Exists);
    }

    // ------------------------------------------------------------------ settings

    [RelayCommand]
    private async Task UpdateVendorDb()
    {
        var ask = MessageBox.Show(
            "Download the latest MAC vendor lists from the IEEE (standards-oui.ieee.org, about 5 MB)?\n\n" +
            "Nothing about this laptop or the scan is sent.",
            "Update vendor database", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (ask != MessageBoxResult.OK) return;

        IsBusy = true;
        try
        {
            var progress = new Progress<string>(m => StatusText = m);
            await OuiDatabase.DownloadUpdateAsync(AppPaths.OuiUpdateDir, progress);
            // The load runs off the UI thread; _oui is swapped only after it succeeds, so a failed
            // update leaves the old copy in use.
            _oui = await Task.Run(() => OuiDatabase.Load(AppPaths.OuiUpdateDir));
            _registry.RefreshVendors();
            VendorDbText = $"Vendor database: {_oui.Count:N0} prefixes ({_oui.SourceDescription})";
            StatusText = "Vendor database updated.";
            AddLog(VendorDbText);
        }
        catch (Exception ex)
        {
            StatusText = "Vendor database update failed. The current copy is still used.";
            AddLog("Vendor update failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenBrandsFile()
    {
        var path = AppPaths.BrandsFile;
        // A missing brands.json is created with defaults so Notepad opens a real file.
        if (!File.Exists(path)) _brands = BrandCatalog.LoadOrCreate(path, AddLog);  // writes the defaults
        try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = false }); }
        catch (Exception ex) { AddLog("Could not open " + path + ": " + ex.Message); }
        StatusText = "Edits to brands.json are used from the next Scan.";
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        _settings.Theme = ThemeManager.IsDark ? "light" : "dark";
        ThemeManager.Apply(_settings.Theme);
        _settings.Save();
    }

    // -------------------------------------------------------------------- health

    private void OnHealthChanged(HealthIssue issue)
    {
        var index = Issues.ToList().FindIndex(x => x.Key == issue.Key);
        // New means never seen, or seen before and now active again; a change to an issue that is
        // already active does not count.
        var isNew = index < 0 || (!Issues[index].Active && issue.Active);
        if (index >= 0) Issues[index] = issue;
        else Issues.Add(issue);

        // A problem that just appeared: bring the panel into sight once (never again while
        // it stays, so the user can close it).
        if (isNew && issue.Active)
        {
            // Only a newly active issue opens the panel, so a user who closed it is not pushed
            // again while that issue stays.
            ShowHealth = true;
            AddLog("Network health: " + issue.Title + ". " + issue.Detail);
        }

        // Row markers for address conflicts
        foreach (var row in _rows.Values)
            row.HasConflict = IsConflictIp(row.IPv4);

        UpdateHealthText();
    }

    private bool IsConflictIp(IPAddress? ip)
        => ip is not null && Issues.Any(x =>
            x.Active && x.Kind == HealthKind.IpConflict && ip.Equals(x.Ip));

    private void UpdateHealthText()
    {
        var active = Issues.Count(x => x.Active);
        HealthToggleText = active == 0 ? "Network health" : $"Network health ({active})";
        IssueCountText = active switch
        {
            0 => "",
            1 => "1 network problem",
            _ => $"{active} network problems",
        };
    }

    [RelayCommand]
    private async Task RunLoopTest()
    {
        if (!IsScanning) { LoopTestResult = "Start a scan first."; return; }
        LoopTestResult = "Testing (3 s)...";
        LoopTestResult = "Loop test: " + await _engine.RunLoopTestAsync();
    }

    [RelayCommand]
    private void OpenWebsite() => OpenUrl(WebsiteUrl);

    [RelayCommand]
    private void ShowAbout()
    {
        if (MessageBox.Show(
                $"{AppInfo.Title}\n\n" +
                "Finds routers and other devices on the local network, on any IP range.\n\n" +
                $"By Garviria, {WebsiteUrl.Replace("https://", "")}\n\n" +
                $"Vendor data: IEEE OUI registry ({_oui.SourceDescription}).\n" +
                $"Packet capture: Npcap (npcap.com).\n\n" +
                "Open garviria.co.za?",
                "About Network Device Finder", MessageBoxButton.YesNo, MessageBoxImage.Information)
            == MessageBoxResult.Yes)
            OpenUrl(WebsiteUrl);
    }

    // --------------------------------------------------------- laptop IP settings

    /// <summary>Laptop IP settings: the delete / set / restore window.</summary>
    [RelayCommand]
    private void OpenIpSettings() => ShowIpSettings(prefillIp: null, prefillMask: null);

    /// <summary>
    /// Given the selected device's address, pick a spare address in that device's own
    /// range (checking what is already in use) and open the window with it pre-filled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasIp))]
    private async Task SetIpForDeviceRange()
    {
        if (SelectedDevice?.IPv4 is null || CurrentAdapter is null) return;
        string? ip = null;
        try
        {
            IsBusy = true;
            StatusText = $"Looking for a free address in {SelectedDevice.IPv4}'s range...";
            // Same spare-address search as Reach; on failure the window still opens, with only the
            // mask filled in.
            ip = (await PickVirtualIpAsync(SelectedDevice.IPv4)).ToString();
            StatusText = "";
        }
        catch (Exception ex) { StatusText = ex.Message; }
        finally { IsBusy = false; }
        ShowIpSettings(prefillIp: ip, prefillMask: "255.255.255.0");
    }

    private void ShowIpSettings(string? prefillIp, string? prefillMask)
    {
        var adapter = CurrentAdapter ?? SelectedAdapter;
        if (adapter is null)
        {
            MessageBox.Show("Pick an adapter first.", "Laptop IP settings");
            return;
        }

        var vm = new AdapterSettingsViewModel(adapter, _settings, _originalSettings, AddLog,
            OnAdapterSettingsChangedAsync, prefillIp, prefillMask);
        var win = new AdapterSettingsWindow(vm) { Owner = Application.Current.MainWindow };
        win.ShowDialog();
    }

    /// <summary>Called after a successful change or restore: adopt the adapter's fresh snapshot and restart capture on the new addresses.</summary>
    private Task OnAdapterSettingsChangedAsync(AdapterInfo adapter)
    {
        CurrentAdapter = adapter;
        // The capture was opened on the old addresses, so a running scan is restarted with the
        // same options.
        if (IsScanning && _lastOptions is not null)
        {
            try
            {
                _engine.Stop();
                _engine.Start(adapter, _lastOptions);
                AddLog("Scan restarted on the new addresses.");
            }
            catch (Exception ex)
            {
                // If the restart fails, scanning is marked off so Scan can be used again.
                IsScanning = false;
                AddLog("Could not restart the scan: " + ex.Message);
            }
        }
        return Task.CompletedTask;
    }

    private void UpdateTempIpText()
    {
        var n = _tempIps.Current.Count;
        TempIpText = n == 0 ? "" : "Temporary IPs: " + string.Join(", ", _tempIps.Current.Select(r => r.Address));
    }

    private void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AddLog("Could not open " + url + ": " + ex.Message); }
    }

    private void Copy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); StatusText = "Copied."; }
        catch { StatusText = "Clipboard is busy, try again."; }
    }

    /// <summary>Adds a timestamped line to the top of the log, on the UI thread, keeping at most 500 lines.</summary>
    private void AddLog(string message)
    {
        Dispatch(() =>
        {
            Log.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
            // Newest lines go in at the top, so the oldest are cut from the bottom to stay at 500.
            while (Log.Count > 500)
                Log.RemoveAt(Log.Count - 1);
        });
    }

    /// <summary>Runs the action on the UI thread (directly when already there).</summary>
    private static void Dispatch(Action a)
    {
        var d = Application.Current?.Dispatcher;
        // Without an application dispatcher, the action runs on the calling thread.
        if (d is null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }
}
