/*
 * View model for a dialog that switches one network adapter's IPv4 configuration between DHCP and
 * a static address, with named presets and a way back to stored original settings. On creation it
 * refreshes the adapter and reads its current settings, copying them into the form unless a
 * prefill address was given. Apply validates the form, ARP-probes any new addresses, asks for
 * confirmation, hands the pre-change settings to the store, runs the generated commands and waits
 * for the result. Presets live in the shared AppSettings list, matched by name ignoring case.
 * After Apply or Restore succeeds, the refreshed adapter goes to the afterChange callback, and
 * both finish by reloading the displayed settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetFinder.Core.Capture;
using NetFinder.Core.Reach;

namespace NetFinder.App.ViewModels;

/// <summary>Sets the Laptop's own IPv4 settings: DHCP or a static address.</summary>
public sealed partial class AdapterSettingsViewModel : ObservableObject
{
    /// <summary>
    /// These strings are both the items offered in Modes and the values Mode is compared against,
    /// so IsStatic depends on them matching exactly.
    /// </summary>
    public const string ModeDhcp   = "Automatic (DHCP)";
    public const string ModeStatic = "Static";

    /// <summary>
    /// Apply passes it the settings read just before a change; RestoreOriginalAsync reads it and
    /// clears it after a restore.
    /// </summary>
    private readonly OriginalSettingsStore _store;
    private readonly Action<string> _log;
    /// <summary>
    /// Receives the refreshed adapter after a successful Apply or Restore.
    /// </summary>
    private readonly Func<AdapterInfo, Task> _afterChange;
    private readonly AppSettings _settings;
    /// <summary>
    /// Not readonly because LoadAsync and Apply replace it with the result of
    /// AdapterService.Refresh.
    /// </summary>
    private AdapterInfo _adapter;

    public event Action? CloseRequested;

    public IReadOnlyList<string> Modes { get; } = new[] { ModeDhcp, ModeStatic };

    [ObservableProperty] private string _adapterName = "";
    [ObservableProperty] private string _currentText = "Reading current settings...";
    [ObservableProperty] private string _originalText = "";
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Drives RestoreCommand's CanExecute, so each LoadAsync enables or disables Restore through
    /// this value.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreCommand))] private bool _hasOriginal;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStatic))] private string _mode = ModeStatic;
    [ObservableProperty] private string _ipAddress = "";
    [ObservableProperty] private string _subnetMask = "255.255.255.0";
    [ObservableProperty] private string _gateway = "";
    [ObservableProperty] private string _dns = "";
    [ObservableProperty] private string _extraIps = "";
    [ObservableProperty] private string _message = "";

    public bool IsStatic => Mode == ModeStatic;

    public ObservableCollection<IpPreset> Presets { get; } = new();
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeletePresetCommand))]
    private IpPreset? _selectedPreset;
    [ObservableProperty] private string _presetName = "";

    public AdapterSettingsViewModel(AdapterInfo adapter, AppSettings settings, OriginalSettingsStore store,
        Action<string> log, Func<AdapterInfo, Task> afterChange,
        string? prefillIp = null, string? prefillMask = null)
    {
        // Assigned before ReloadPresets runs, because ReloadPresets reads _settings.IpPresets.
        _settings = settings;
        ReloadPresets(null);
        _adapter = adapter;
        _store = store;
        _log = log;
        _afterChange = afterChange;
        // Adds " (Wi-Fi)" only for wireless adapters whose name lacks it, e.g. "Wireless Network"
        // becomes "Wireless Network (Wi-Fi)".
        AdapterName = adapter.FriendlyName + (adapter.IsWireless &&
            !adapter.FriendlyName.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ? " (Wi-Fi)" : "");
        // A prefilled address forces static mode, and LoadAsync is then told not to overwrite the
        // fields with the adapter's current values.
        if (prefillIp != null)
        {
            Mode = ModeStatic;
            IpAddress = prefillIp;
            SubnetMask = prefillMask ?? "255.255.255.0";
        }
        // Started without awaiting so the window can open while the settings are read; the text
        // and fields update when the read completes.
        _ = LoadAsync(prefillIp == null);
    }

    /// <summary>
    /// Read failures only change CurrentText; the original-settings lines sit outside the try, so
    /// HasOriginal is refreshed even when the read throws.
    /// </summary>
    private async Task LoadAsync(bool fillFromCurrent)
    {
        try
        {
            _adapter = AdapterService.Refresh(_adapter);
            var s = await AdapterIpSettings.ReadAsync(_adapter);
            CurrentText = s.Describe();
            if (fillFromCurrent)
            {
                Mode = s.Dhcp ? ModeDhcp : ModeStatic;
                // The first address becomes the main IP and the rest go to ExtraIps; with no
                // address the mask falls back to 255.255.255.0.
                var primary = s.Addresses.FirstOrDefault();
                IpAddress = primary?.Address.ToString() ?? "";
                SubnetMask = primary != null ? MaskText(primary.PrefixLength) : "255.255.255.0";
                Gateway = s.Gateways.FirstOrDefault()?.ToString() ?? "";
                // DHCP-supplied DNS servers are left out, so the field shows only manually set
                // servers.
                Dns = s.DnsFromDhcp ? "" : string.Join(", ", s.Dns);
                ExtraIps = string.Join(", ", s.Addresses.Skip(1));
            }
        }
        catch (Exception ex)
        {
            CurrentText = "Could not read the settings: " + ex.Message;
        }

        var original = _store.Load();
        HasOriginal = original != null;
        OriginalText = original == null ? "" : $"Original settings saved for {original.Value.InterfaceName}: {original.Value.Settings.Describe()}";
    }

    private static string MaskText(int prefix) =>
        NetFinder.Core.Net.IPv4Util.FromUInt(NetFinder.Core.Net.IPv4Util.MaskFromPrefix(prefix)).ToString();

    [RelayCommand]
    private async Task Apply()
    {
        Message = "";
        IPAddress? waitFor = null;
        var commands = new List<string[]>();
        string summary;

        if (IsStatic)
        {
            var error = TryCollectStatic(out var ip, out var prefix, out var gateway,
                out var dns, out var extras);
            if (error != null) { Message = error; return; }
            var taken = _adapter.IPv4.Select(a => a.Address).ToHashSet();
            var newOnes = new[] { ip }.Concat(extras.Select(e => e.Address)).Where(a => !taken.Contains(a)).ToList();
            if (newOnes.Count > 0)
            {
                IsBusy = true;
                Message = "Checking the address is free...";
                HashSet<IPAddress> inUse;
                // A probe that throws gives an empty set, so the addresses count as free; the
                // finally clears the busy state before any warning box appears.
                try { inUse = await ArpProber.FindInUseAsync(_adapter, newOnes, TimeSpan.FromMilliseconds(1200)); }
                catch { inUse = new(); }
                finally { IsBusy = false; Message = ""; }
                if (inUse.Count > 0 && MessageBox.Show(string.Join(", ", inUse) +
                        " is already used by another device. Using it anyway causes an IP conflict.\n\nContinue anyway?",
                        "Laptop IP settings", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            commands = AdapterIpSettings.StaticCommands(_adapter.IfIndex,
                new AdapterIPv4(ip, prefix), gateway, dns, extras);
            summary = $"static {ip}/{prefix}" + (gateway != null ? $", gateway {gateway}" : ", no gateway")
                + (dns.Count > 0 ? ", DNS " + string.Join(", ", dns) : "")
                + (extras.Count > 0 ? ", extra " + string.Join(", ", extras) : "");
            // Static changes wait for this address to show up; DHCP has no known address, so that
            // path waits a fixed 3 seconds instead.
            waitFor = ip;
        }
        else
        {
            commands = AdapterIpSettings.DhcpCommands(_adapter.IfIndex);
            summary = "automatic (DHCP)";
        }

        var confirm = MessageBox.Show($"Set {_adapter.FriendlyName} to {summary}?" +
            "\n\nThe current connection may drop for a few seconds." +
            (_adapter.IsWireless ? "\n\nThis is the Wi-Fi adapter: the setting applies to every Wi-Fi network " +
                                   "until you change it back." : "") +
            "\n\nYour original settings are saved first, and \"Restore original\" puts them back.",
            "Laptop IP settings", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            // The settings are read and handed to the store before any command runs, so something
            // is kept to restore even if a command fails partway.
            var before = await AdapterIpSettings.ReadAsync(_adapter);
            _store.SaveIfNone(_adapter, before);
            Message = "Applying...";
            await AdapterIpSettings.RunAsync(commands, _log);

            if (waitFor != null)
                await AdapterIpSettings.WaitForAddressAsync(_adapter, waitFor);
            else
                await Task.Delay(3000);

            // Refreshed so the log line and the callback see the adapter after the change.
            _adapter = AdapterService.Refresh(_adapter);
            _log($"Laptop IP settings: {_adapter.FriendlyName} set to {summary}.");
            Message = "Done: " + summary + ".";
            await _afterChange(_adapter);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
            _log("Laptop IP settings: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            // False keeps what the user typed in the form while CurrentText shows the new state,
            // on success and on failure alike.
            await LoadAsync(false);
        }
    }

    /// <summary>
    /// Returns null on success or the first error message; the checks run in order mask, IP,
    /// gateway, DNS, extras, then Validate, and early returns leave the defaults set below.
    /// </summary>
    private string? TryCollectStatic(out IPAddress ip, out int prefix, out IPAddress? gateway,
        out List<IPAddress> dns, out List<AdapterIPv4> extras)
    {
        ip = IPAddress.None; prefix = 24; gateway = null;
        dns = new List<IPAddress>();
        extras = new List<AdapterIPv4>();

        var p = AdapterIpSettings.ParseMask(SubnetMask);
        if (p == null) return "Enter a valid subnet mask, e.g. 255.255.255.0 or 24.";
        prefix = p.Value;

        if (!IPAddress.TryParse(IpAddress.Trim(), out var parsedIp))
            return "Enter a valid IP address, e.g. 192.168.88.250.";
        ip = parsedIp;

        // A blank gateway is allowed and means none.
        if (!string.IsNullOrWhiteSpace(Gateway))
        {
            if (!IPAddress.TryParse(Gateway.Trim(), out var gw))
                return "The gateway is not a valid IP address.";
            gateway = gw;
        }

        foreach (var t in Split(Dns))
        {
            if (!IPAddress.TryParse(t, out var d)) return $"DNS server '{t}' is not a valid IP address.";
            dns.Add(d);
        }

        foreach (var t in Split(ExtraIps))
        {
            // ParseAddress receives the form's prefix together with each extra entry.
            var a = AdapterIpSettings.ParseAddress(t, prefix);
            if (a == null) return $"Extra IP '{t}' is not valid (use 192.168.5.10 or 192.168.5.10/24).";
            extras.Add(a);
        }

        return AdapterIpSettings.Validate(ip, prefix, gateway, extras);
    }

    [RelayCommand]
    private void SavePreset()
    {
        // Static fields are validated only to refuse bad input; the preset keeps the trimmed text,
        // not parsed values, so loading it brings back exactly what was typed.
        var name = PresetName.Trim();
        if (name.Length == 0) { Message = "Type a name for the preset first."; return; }
        if (IsStatic)
        {
            var error = TryCollectStatic(out _, out _, out _, out _, out _);
            if (error != null) { Message = "Not saved: " + error; return; }
        }
        var preset = new IpPreset
        {
            Name = name,
            Dhcp = !IsStatic,
            Ip = IsStatic ? IpAddress.Trim() : "",
            Mask = IsStatic ? SubnetMask.Trim() : "",
            Gateway = IsStatic ? Gateway.Trim() : "",
            Dns = IsStatic ? Dns.Trim() : "",
            ExtraIps = IsStatic ? ExtraIps.Trim() : ""
        };
        var list = _settings.IpPresets ??= new List<IpPreset>();
        // A name matching an existing preset ignoring case replaces it in place, so saving
        // "office" over "Office" updates rather than duplicates.
        int index = list.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) list[index] = preset; else list.Add(preset);
        _settings.Save();
        // ReloadPresets sets the selection through the backing field, so OnSelectedPresetChanged
        // does not run and the "saved" message below is not replaced.
        ReloadPresets(name);
        Message = index >= 0 ? $"Preset \"{name}\" updated." : $"Preset \"{name}\" saved.";
    }

    private bool CanDeletePreset() => SelectedPreset != null;

    [RelayCommand(CanExecute = nameof(CanDeletePreset))]
    private void DeletePreset()
    {
        // Kept in a local because ReloadPresets clears the selection and the name is still needed
        // afterwards.
        var preset = SelectedPreset;
        if (preset == null) return;
        if (MessageBox.Show($"Delete the preset \"{preset.Name}\"?", "Laptop IP settings",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removes every preset whose name matches ignoring case.
        _settings.IpPresets?.RemoveAll(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        ReloadPresets(null);
        PresetName = "";
        Message = $"Preset \"{preset.Name}\" deleted.";
    }

    /// <summary>
    /// Rebuilds the list sorted by name ignoring case; it writes _selectedPreset directly to skip
    /// OnSelectedPresetChanged, so it raises the change and Delete's CanExecute itself.
    /// </summary>
    private void ReloadPresets(string? select)
    {
        Presets.Clear();
        foreach (var p in (_settings.IpPresets ?? new List<IpPreset>()).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            Presets.Add(p);
        _selectedPreset = select == null ? null
            : Presets.FirstOrDefault(p => string.Equals(p.Name, select, StringComparison.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(SelectedPreset));
        DeletePresetCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPresetChanged(IpPreset? value)
    {
        // Null comes from a cleared selection and leaves the form as it is.
        if (value == null) return;
        Mode = value.Dhcp ? ModeDhcp : ModeStatic;
        IpAddress = value.Ip;
        // DHCP presets store a blank mask, so switching to one resets the mask field to
        // 255.255.255.0.
        SubnetMask = string.IsNullOrWhiteSpace(value.Mask) ? "255.255.255.0" : value.Mask;
        Gateway = value.Gateway;
        Dns = value.Dns;
        ExtraIps = value.ExtraIps;
        PresetName = value.Name;
        Message = $"Preset \"{value.Name}\" loaded. Click Apply to use it.";
    }

    private bool CanRestore() => HasOriginal;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task Restore()
    {
        var original = _store.Load();
        if (original == null) return;

        // Looks up the adapter by the stored interface ID and falls back to the dialog's adapter.
        var adapter = AdapterService.GetAdapters()
            .FirstOrDefault(a => string.Equals(a.Id, original.Value.InterfaceId, StringComparison.OrdinalIgnoreCase))
            ?? _adapter;

        var confirm = MessageBox.Show($"Put {adapter.FriendlyName} back to: {original.Value.Settings.Describe()}?",
            "Laptop IP settings", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            await RestoreOriginalAsync(_store, _log, adapter);
            Message = "Original settings restored.";
            await _afterChange(AdapterService.Refresh(adapter));
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // True refills the form from the restored settings, and HasOriginal is reloaded from
            // the store.
            await LoadAsync(true);
        }
    }

    /// <summary>
    /// Static so it can run without the dialog; it throws if nothing is stored or if no adapter
    /// matches the stored ID and no hint is given.
    /// </summary>
    public static async Task RestoreOriginalAsync(OriginalSettingsStore store, Action<string> log,
        AdapterInfo? adapterHint = null)
    {
        var original = store.Load()
            ?? throw new InvalidOperationException("No original settings saved.");

        var adapter = AdapterService.GetAdapters()
            .FirstOrDefault(a => string.Equals(a.Id, original.InterfaceId, StringComparison.OrdinalIgnoreCase))
            ?? adapterHint
            ?? throw new InvalidOperationException($"Adapter {original.InterfaceName} not found.");

        await AdapterIpSettings.RunAsync(
            AdapterIpSettings.RestoreCommands(adapter.IfIndex, original.Settings), log);
        // Cleared only after the commands ran without throwing, so a failed restore keeps the
        // original for another try.
        store.Clear();
        log($"Laptop IP settings: {adapter.FriendlyName} restored to {original.Settings.Describe()}.");
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    private static IEnumerable<string> Split(string text) =>
        (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
