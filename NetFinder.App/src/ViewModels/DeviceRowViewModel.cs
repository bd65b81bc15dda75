/*
 * Turns one DeviceSnapshot and the current adapter into the display values of a devices-grid row.
 * The constructor stores the MAC, snapshot and optional range address, then calls Update. Update
 * derives the address text, sort keys, brand and model columns, then calls RefreshTime and
 * RefreshGroup, which can also be called alone to re-evaluate age or grouping without a new
 * snapshot. RowKey gives the identity a row is stored under, Matches filters rows by search text,
 * and DetailsText builds the multi-line text for the selected device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Net;
using NetFinder.Core.Vendor;

namespace NetFinder.App.ViewModels;

/// <summary>
/// One row in the devices grid. Wraps a snapshot plus the display text for the
/// presentation-only columns (Brand hint, Online).
/// </summary>
public sealed partial class DeviceRowViewModel : ObservableObject
{
    /// <summary>
    /// RefreshTime marks a device online while its last sighting is younger than this.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);

    /// <param name="rangeIp">
    /// What the Range column shows. Present for one row per (device, address);
    /// null for the plain one-row-per-device view, which falls back to the
    /// device's own address.
    /// </param>
    public DeviceRowViewModel(DeviceSnapshot s, AdapterInfo adapter, IPAddress? rangeIp = null)
    {
        // Mac never changes for a row; Update replaces the snapshot and range address each time.
        Mac = s.Mac;
        _snapshot = s;
        _rangeIp = rangeIp;
        Update(s, adapter, rangeIp);
    }

    /// <summary>
    /// Without a range address the key is just the MAC. With one it is the MAC plus the /24 key of
    /// that address, so one device answering in two /24 ranges gets two distinct rows.
    /// </summary>
    public static string RowKey(string mac, IPAddress? rangeIp) =>
        rangeIp is null ? mac : mac + "|" + IPv4Util.Slash24Key(rangeIp);

    public string Mac { get; }

    /// <summary>What this row's Range column shows.</summary>
    public IPAddress? IPv4 => _rangeIp ?? Snapshot.IPv4;

    [ObservableProperty] private DeviceSnapshot _snapshot;
    [ObservableProperty] private string _ip = "";
    [ObservableProperty] private uint _ipSort;
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private bool _isBrandGuess;

    [ObservableProperty] private string _vendorTooltip = "";

    /// <summary>Model first, then the unit's own name.</summary>
    [ObservableProperty] private string _modelName = "";

    [ObservableProperty] private string _foundVia = "";
    [ObservableProperty] private string _lastSeenText = "";
    [ObservableProperty] private bool _isOnline;

    // --- range grouping ---------------------------------------------------------

    [ObservableProperty] private string _groupLabel = "";
    [ObservableProperty] private int _groupOrder;

    /// <summary>Numeric /24 so "10.0.1.0" sorts before "10.0.10.0" - a string sort would not.</summary>
    [ObservableProperty] private uint _groupSort;

    [ObservableProperty] private bool _isReachable;

    [ObservableProperty] private bool _hasConflict;

    public bool IsMikroTik => string.Equals(Snapshot.Brand, "MikroTik", StringComparison.OrdinalIgnoreCase);

    /// <summary>Addresses in other /24 ranges than the row's own.</summary>
    public IReadOnlyList<IPAddress> OtherRangeIps =>
        IPv4 is { } own ? Snapshot.AllIPv4.Where(i => IPv4Util.Slash24Key(i) != IPv4Util.Slash24Key(own)).ToList() : [];

    private IPAddress? _rangeIp;

    // --------------------------------------------------------------------------------

    /// <param name="rangeIp">What this row shows in the Range column. Null = the snapshot's own address.</param>
    public void Update(DeviceSnapshot s, AdapterInfo adapter, IPAddress? rangeIp = null)
    {
        Snapshot = s;
        _rangeIp = rangeIp;

        var ip = IPv4;
        var others = ip is null ? 0 : s.AllIPv4.Count(i => !i.Equals(ip) && IPv4Util.Slash24Key(i) == IPv4Util.Slash24Key(ip));

        // The proxy ARP marker takes precedence over the +N suffix. With no IPv4, the text is
        // "(IPv6 only)" if IPv6 addresses exist, otherwise "-".
        Ip = ip is null
            ? s.IPv6.Count > 0 ? "(IPv6 only)" : "-"
            : s.IsProxyArp ? $"{ip}  (proxy ARP)" : others > 0 ? $"{ip}  +{others}" : ip.ToString();
        IpSort = IPv4Util.SortKey(ip);
        Brand = s.Brand ?? s.BrandHint ?? (s.IsPrivateMac ? "Private MAC" : s.Vendor ?? "Unknown");
        // True when the text comes from a hint, is "Private MAC" or is "Unknown". A plain vendor
        // name or a confirmed brand is not a guess.
        IsBrandGuess = s.Brand is null && (s.BrandHint is not null || s.IsPrivateMac || s.Vendor is null);
        VendorTooltip = s.IsPrivateMac ? "Locally administered (randomised) MAC: the vendor cannot be looked up." : s.Vendor ?? "Vendor not in the IEEE database.";
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(s.Model))
            parts.Add(s.Model);
        // Name is skipped when it equals Model, so the same text is not shown twice.
        if (!string.IsNullOrEmpty(s.Name) && s.Name != s.Model)
            parts.Add(s.Name);
        ModelName = string.Join("  ·  ", parts);
        FoundVia = string.Join(", ", s.Sources);

        RefreshTime();
        RefreshGroup(adapter);
        // IPv4 and IsMikroTik are computed from other state and have no generated notifications,
        // so they are raised here.
        OnPropertyChanged(nameof(IPv4));
        OnPropertyChanged(nameof(IsMikroTik));
    }

    public void RefreshTime()
    {
        // LastSeen is compared with local time. At 3 s the text is "just now", at 30 s "30 s ago",
        // at 90 s "1 min ago", and after an hour it shows the clock time.
        var age = DateTime.Now - Snapshot.LastSeen;
        IsOnline = age < OnlineWindow;
        LastSeenText = age.TotalSeconds < 5 ? "just now"
            : age.TotalMinutes < 1 ? $"{(int)age.TotalSeconds} s ago"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
            : Snapshot.LastSeen.ToString("HH:mm:ss");
    }

    public void RefreshGroup(AdapterInfo? adapter)
    {
        // GroupOrder puts your own subnet first (0), other ranges next (1) and rows without IPv4
        // last (2). GroupSort uint.MaxValue also sorts those rows after every real /24.
        var ip = IPv4;
        if (ip is null)
        {
            GroupLabel = "No IPv4 address yet: seen on IPv6 / Ethernet only";
            GroupOrder = 2;
            GroupSort = uint.MaxValue;
            IsReachable = false;
            return;
        }

        var slash24 = IPv4Util.Slash24Key(ip);
        GroupSort = IPv4Util.ToUInt(ip) & 0xFFFFFF00u;
        // With no adapter, every address counts as not reachable.
        IsReachable = adapter?.IsInOwnSubnet(ip) ?? false;

        if (IsReachable)
        {
            GroupLabel = $"{slash24}: your network";
            GroupOrder = 0;
            return;
        }

        GroupLabel = $"{slash24}: not reachable from your current IP";
        GroupOrder = 1;
    }

    public bool Matches(string search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return true;

        var s = Snapshot;
        // Each term must match somewhere.
        var hay = string.Join(" ", new[] { Ip, s.Mac, s.Mac.Replace(":", ""), Brand, s.Vendor, s.Model, s.Name, s.Firmware, FoundVia }
            .Concat(s.AllIPv4.Select(i => i.ToString()))
            .Where(x => !string.IsNullOrEmpty(x)));

        return search.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                     .All(term => hay.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    public string DetailsText(BrandCatalog? brands)
    {
        var s = Snapshot;
        var sb = new StringBuilder();

        // Null or whitespace values produce no line, so an empty join such as a device without
        // IPv6 adds nothing.
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                sb.AppendLine($"{label}: {value}");
        }

        Add("IP", IPv4?.ToString());
        // Unlike the +N count in Update, this lists every other address, across all /24 ranges.
        var others = s.AllIPv4.Where(i => !i.Equals(IPv4)).ToList();
        if (others.Count > 0)
            Add("Also answers on", string.Join(", ", others));
        Add("IPv6", string.Join(", ", s.IPv6));
        Add("MAC", s.Mac + (s.IsPrivateMac ? " (private / randomised)" : ""));
        Add("Brand", s.Brand ?? s.BrandHint);
        Add("Vendor", s.Vendor);
        Add("Model", s.Model);
        Add("Name", s.Name);
        Add("Firmware", s.Firmware);
        Add("Found via", string.Join(", ", s.Sources));

        // Extra detail lines are appended as they are, without a label.
        foreach (var line in s.Details)
            sb.AppendLine(line);

        // The catalog is looked up by the confirmed Brand only, never by the hint.
        var entry = brands?.Find(s.Brand);
        if (entry is not null)
        {
            if (entry.DefaultIps.Count > 0)
                Add("Brand default IPs", string.Join(", ", entry.DefaultIps) + (entry.Verified ? "" : " (not yet verified)"));
            Add("Brand note", entry.Note);
        }

        Add("First seen", s.FirstSeen.ToString("yyyy-MM-dd HH:mm:ss"));
        Add("Last seen", s.LastSeen.ToString("yyyy-MM-dd HH:mm:ss"));

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
