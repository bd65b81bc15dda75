using System.Net;
using System.Net.Sockets;
using NetFinder.Core.Net;
using NetFinder.Core.Vendor;

namespace NetFinder.Core.Devices;

/// <summary>Thread-safe registry of devices discovered on the network.</summary>
public sealed class DeviceRegistry
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _entries = new();

    /// <summary>MACs the user has dismissed; observations of them are dropped (restart to clear).</summary>
    private readonly HashSet<string> _ignoredMacs = [];

    /// <summary>Normalized MAC → the canonical registry key, for MACs folded into another device.</summary>
    private readonly Dictionary<string, string> _aliases = [];

    private readonly Func<OuiDatabase> _oui;     // lazy: resolved on each use
    private readonly Func<BrandCatalog> _brands; // same: resolved on each use

    public DeviceRegistry(Func<OuiDatabase> oui, Func<BrandCatalog> brands)
    {
        _oui = oui;
        _brands = brands;
    }

    /// <summary>Fires (possibly from background threads) when a device is created or updated.</summary>
    public event Action<DeviceSnapshot>? DeviceChanged;

    /// <summary>Fires when an alias MAC's entry is merged away into its device; UIs must drop the row for that MAC.</summary>
    public event Action<string>? DeviceRemoved;

    /// <summary>
    /// Stops the just-added second MAC from being listed as its own device: folds its entry into the
    /// device it belongs to. Fires <see cref="DeviceChanged"/> for the merged (surviving) device.
    /// </summary>
    public void AddAlias(byte[] aliasMac, byte[] deviceMac)
    {
        DeviceSnapshot? merged = null;
        string? removed = null;
        lock (_lock)
        {
            string alias = MacUtil.Format(aliasMac);
            string target = MacUtil.Format(deviceMac);
            // Resolving the target first keeps every alias pointing at a key that exists in
            // _entries, one step deep.
            if (_aliases.TryGetValue(target, out string? canonical))
                target = canonical; // chained aliases resolve to the true device
            // Self-aliases, already-known aliases and unknown targets are dropped without any
            // event firing.
            if (alias == target || _aliases.ContainsKey(alias) || !_entries.TryGetValue(target, out Entry? dest))
                return;

            _aliases[alias] = target;
            if (_entries.Remove(alias, out Entry? aliasEntry))
            {
                // The alias's addresses belong to the device now.
                foreach (var ip in aliasEntry.IPv4)
                    if (dest.IPv4.FindIndex(x => x.Address.Equals(ip.Address)) < 0)
                        dest.IPv4.Add(ip);
                foreach (IPAddress v6 in aliasEntry.IPv6)
                    if (!dest.IPv6.Contains(v6))
                        dest.IPv6.Add(v6);
                foreach (string s in aliasEntry.Sources)
                    if (!dest.Sources.Contains(s))
                        dest.Sources.Add(s);
                foreach (string d in aliasEntry.Details)
                    if (!dest.Details.Contains(d))
                        dest.Details.Add(d);
                dest.Name ??= aliasEntry.Name;
                dest.Model ??= aliasEntry.Model;
                dest.Firmware ??= aliasEntry.Firmware;
                if (aliasEntry.FirstSeen < dest.FirstSeen) dest.FirstSeen = aliasEntry.FirstSeen;
                if (aliasEntry.LastSeen > dest.LastSeen) dest.LastSeen = aliasEntry.LastSeen;
                // Nothing may keep pointing at the merged-away MAC: a MAC alias of the alias would resolve
                // to a key that no longer exists, and its observations would re-create a stale entry.
                foreach (string key in _aliases.Where(kv => kv.Value == alias).Select(kv => kv.Key).ToList())
                    _aliases[key] = target;
                removed = alias; // its on-screen row (now a stale duplicate) must go
            }
            // Added even when the alias had no entry yet; unlike Report, this line is not
            // deduplicated or trimmed to 20.
            dest.Details.Add("Also uses MAC " + alias);
            merged = ToSnapshot(dest);
        }
        // Events fire outside the lock so handlers can call back into the registry without
        // deadlocking. Removal fires before the change so the UI drops the duplicate row first.
        if (removed != null)
            DeviceRemoved?.Invoke(removed);
        DeviceChanged?.Invoke(merged!);
    }

    public void Ignore(byte[] mac)
    {
        lock (_lock)
            _ignoredMacs.Add(MacUtil.Format(mac));
    }

    /// <summary>Forgets every device; the next observations rebuild the list.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // The ignore list is kept, so dismissed MACs stay ignored after a clear. No
            // DeviceRemoved events are fired for the cleared devices.
            _entries.Clear();
            _aliases.Clear();
        }
    }

    /// <summary>
    /// Two addresses are "siblings" when they look like consecutive addresses of one device with two
    /// network cards: the same first 3 bytes of the MAC with at most 64 apart in the low 24 bits.
    /// </summary>
    public static bool AreSiblingMacs(byte[] a, byte[] b)
    {
        if (a[0] != b[0] || a[1] != b[1] || a[2] != b[2]) return false;
        // Packs bytes 3 to 5 into one 24-bit number; for example 00:00:3F and 00:00:7F differ by
        // 64 and still count as siblings.
        long na = a[3] << 16 | a[4] << 8 | a[5];
        long nb = b[3] << 16 | b[4] << 8 | b[5];
        return Math.Abs(na - nb) <= 64;
    }

    /// <summary>An existing entry whose MAC is a sibling and which carries this exact IPv4 as confirmed.</summary>
    private Entry? FindSibling(byte[] mac, IPAddress ip)
        => _entries.Values.FirstOrDefault(e =>
            AreSiblingMacs(e.Mac, mac) && e.IPv4.Any(x => x.Confirmed && x.Address.Equals(ip)));

    public int Count { get { lock (_lock) return _entries.Count; } }

    public IReadOnlyList<DeviceSnapshot> Snapshot()
    {
        lock (_lock)
            return _entries.Values.Select(ToSnapshot).ToList();
    }

    /// <summary>Whether any device was ever seen with this IPv4 — a MAC change to one is a likely address takeover.</summary>
    public bool IsIPv4Known(IPAddress ip)
    {
        lock (_lock)
            return _entries.Values.Any(e => e.IPv4.Any(x => x.Address.Equals(ip)));
    }

    public void Report(DeviceObservation o)
    {
        // Rejected before any lookup, so an unusable MAC never reaches the registry, aliases or
        // the ignore list.
        if (!MacUtil.IsUsableDeviceMac(o.Mac)) return;
        string mac = MacUtil.Format(o.Mac);
        DeviceSnapshot snapshot;
        lock (_lock)
        {
            if (_ignoredMacs.Contains(mac)) return; // the user removed this device; ignore stragglers
            // The same timestamp goes to FirstSeen, LastSeen and every address touched by this
            // observation.
            DateTime now = DateTime.Now;
            // Resolution happens after the ignore check, so ignoring an alias MAC drops only its
            // own observations, not the device's.
            if (_aliases.TryGetValue(mac, out string? canonical))
                mac = canonical; // observation for a MAC merged into another device
            // Sibling folding only runs for an unknown MAC carrying a confirmed IPv4; an
            // unconfirmed sighting always starts its own entry.
            if (!_entries.TryGetValue(mac, out Entry? e) && o.IPv4 != null && o.IPv4IsConfirmed)
            {
                // New MAC, but the same confirmed address is known under a sibling MAC: a second card,
                // not a new device — fold it in.
                Entry? sib = FindSibling(o.Mac, o.IPv4);
                if (sib != null)
                {
                    // The alias is recorded before the entry is used, so later observations of
                    // this MAC resolve straight to the sibling. No entry is ever created under
                    // this MAC.
                    _aliases[mac] = sib.MacText;
                    sib.Details.Add("Also uses MAC " + mac);
                    e = sib;
                }
            }
            if (e == null)
            {
                // _oui and _brands are invoked on each use, so the latest databases are picked up
                // without rebuilding the registry.
                string? vendor = _oui().Lookup(o.Mac);
                e = new Entry
                {
                    Mac = o.Mac.ToArray(),
                    MacText = mac,
                    Vendor = vendor,
                    OuiBrand = _brands().BrandFor(o.Mac, vendor),
                    FirstSeen = now,
                };
                _entries[mac] = e;
            }

            e.LastSeen = now;
            if (!e.Sources.Contains(o.Source)) e.Sources.Add(o.Source);
            if (o.Brand != null) e.ProtocolBrand = o.Brand;
            if (!string.IsNullOrWhiteSpace(o.Name)) e.Name = o.Name.Trim();
            if (!string.IsNullOrWhiteSpace(o.Model)) e.Model = o.Model.Trim();
            if (!string.IsNullOrWhiteSpace(o.Firmware)) e.Firmware = o.Firmware.Trim();
            if (!string.IsNullOrWhiteSpace(o.Detail) && !e.Details.Contains(o.Detail.Trim()))
            {
                e.Details.Add(o.Detail.Trim());
                // Drops the oldest detail first. This cap applies only here; merges and the
                // proxy-ARP notice can push the count past 20.
                if (e.Details.Count > 20) e.Details.RemoveAt(0); // keep the chatty protocols bounded
            }

            void MergeIPv4(IPAddress address, bool confirmed)
            {
                // Non-IPv4 and unusable host addresses are dropped silently, with no change to the
                // entry.
                if (address.AddressFamily != AddressFamily.InterNetwork || !IPv4Util.IsUsableHost(address))
                    return;
                int i = e.IPv4.FindIndex(x => x.Address.Equals(address));
                if (i >= 0)
                {
                    var old = e.IPv4[i];
                    // Refreshes LastSeen and keeps FirstSeen; confirmation is sticky, so a later
                    // unconfirmed sighting never downgrades an address.
                    e.IPv4[i] = (old.Address, old.FirstSeen, now, old.Confirmed || confirmed);
                    return;
                }
                // Checked before the add, so a flagged device still refreshes addresses it already
                // has but never grows its list.
                if (e.ProxyArp)
                    return; // no new addresses for a device that already answers for whole ranges
                e.IPv4.Add((address, now, now, confirmed));
                // Checked after the add, so the address that crosses the limit stays recorded and
                // the flag is set only once.
                if (LooksLikeProxyArp(e))
                {
                    e.ProxyArp = true;
                    e.Details.Add("Answers ARP for addresses in many ranges (proxy ARP): extra addresses are no longer recorded.");
                }
            }

            if (o.IPv4 != null)
                MergeIPv4(o.IPv4, o.IPv4IsConfirmed);

            // IPv6 addresses are kept without any cap or timestamps.
            if (o.IPv6 != null && o.IPv6.AddressFamily == AddressFamily.InterNetworkV6 && !e.IPv6.Contains(o.IPv6))
                e.IPv6.Add(o.IPv6);

            // The snapshot is taken inside the lock so handlers get a consistent copy; the event
            // fires after release.
            snapshot = ToSnapshot(e);
        }
        DeviceChanged?.Invoke(snapshot);
    }

    /// <summary>Re-resolves vendors and OUI brands for every known device.</summary>
    public void RefreshVendors()
    {
        List<DeviceSnapshot> snapshot;
        lock (_lock)
        {
            foreach (Entry e in _entries.Values)
            {
                // Stored even when the lookup returns null, so a vendor dropped from the database
                // is cleared on refresh.
                e.Vendor = _oui().Lookup(e.Mac);
                e.OuiBrand = _brands().BrandFor(e.Mac, e.Vendor);
            }
            snapshot = _entries.Values.Select(ToSnapshot).ToList();
        }
        foreach (DeviceSnapshot d in snapshot)
            DeviceChanged?.Invoke(d);
    }

    /// <summary>
    /// Whether this entry looks like a proxy-ARP device and must stop recording new IPv4 addresses:
    /// its addresses span more than <see cref="ProxyArpRangeLimit"/> distinct /24 ranges.
    /// </summary>
    private static bool LooksLikeProxyArp(Entry e)
    {
        return e.IPv4.Select(x => IPv4Util.ToUInt(x.Address) & 0xFFFFFF00u).Distinct().Count() > ProxyArpRangeLimit;
    }

    public bool IsProxyArpMac(byte[] mac)
    {
        lock (_lock)
        {
            string key = MacUtil.Format(mac);
            // Aliases resolve to their device, so a folded-in MAC reports its device's proxy-ARP
            // flag.
            if (_aliases.TryGetValue(key, out string? canonical))
                key = canonical;
            return _entries.TryGetValue(key, out Entry? e) && e.ProxyArp;
        }
    }

    /// <summary>Distinct /24 ranges beyond this mark a device as answering ARP for others.</summary>
    internal const int ProxyArpRangeLimit = 16;

    private DeviceSnapshot ToSnapshot(Entry e)
    {
        DateTime now = DateTime.Now;

        // Confirmed addresses first, then recently seen ones, then the oldest.
        List<IPAddress> shownIPv4 = e.IPv4
            .OrderByDescending(x => x.Confirmed)
            .ThenByDescending(x => now - x.LastSeen < MainIpStaleAfter)
            .ThenBy(x => x.FirstSeen)
            .Select(x => x.Address)
            .ToList();
        IPAddress? shownPrimaryIPv4 = shownIPv4.FirstOrDefault();

        // Without a known brand, a vendor default IP still hints at one.
        string? brandHint = null;
        // A brand reported by a protocol takes precedence over one derived from the MAC prefix.
        string? brand = e.ProtocolBrand ?? e.OuiBrand;
        // The default-IP hint is only computed when no brand is known and the device has an IPv4.
        if (brand == null && shownPrimaryIPv4 != null)
        {
            IReadOnlyList<string> candidates = _brands().BrandsWithDefaultIp(shownPrimaryIPv4);
            if (candidates.Count > 0)
                brandHint = "Maybe " + string.Join(" / ", candidates) + " (default IP)";
        }

        return new DeviceSnapshot
        {
            Mac = e.MacText,
            MacBytes = e.Mac,
            IPv4 = shownPrimaryIPv4,
            AllIPv4 = shownIPv4,
            IPv6 = e.IPv6.ToList(),
            Vendor = e.Vendor,
            Brand = brand,
            BrandHint = brandHint,
            Name = e.Name,
            Model = e.Model,
            Firmware = e.Firmware,
            Details = e.Details.ToList(),
            Sources = e.Sources.ToList(),
            IsPrivateMac = MacUtil.IsLocallyAdministered(e.Mac),
            IsProxyArp = e.ProxyArp,
            FirstSeen = e.FirstSeen,
            LastSeen = e.LastSeen,
        };
    }

    /// <summary>Beyond this a silent main IPv4 reads as (possibly) gone.</summary>
    internal static readonly TimeSpan MainIpStaleAfter = TimeSpan.FromMinutes(3);

    private sealed class Entry
    {
        public required byte[] Mac;
        public required string MacText;
        public string? Vendor;
        public string? OuiBrand;
        public string? ProtocolBrand;
        public string? Name, Model, Firmware;
        public bool ProxyArp; // answers ARP for many ranges: new IPv4 addresses are no longer recorded
        public DateTime FirstSeen, LastSeen;
        public readonly List<(IPAddress Address, DateTime FirstSeen, DateTime LastSeen, bool Confirmed)> IPv4 = [];
        public readonly List<IPAddress> IPv6 = [];
        public readonly List<string> Sources = [];
        public readonly List<string> Details = [];
    }
}
