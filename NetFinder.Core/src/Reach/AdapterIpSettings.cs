/*
 * Reads an adapter's IPv4 settings from Windows, checks and parses addresses and masks typed by
 * the user, and turns a configuration into netsh argument lists. StaticCommands, DhcpCommands and
 * RestoreCommands only build argument arrays; nothing changes until RunAsync executes them in
 * order, and WaitForAddressAsync then polls until the new address shows up. ReadAsync yields an
 * IpSettings that OriginalSettingsStore writes to a JSON file on its first save only, and
 * RestoreCommands later turns that copy back into commands.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NetFinder.Core.Capture;
using NetFinder.Core.Net;

namespace NetFinder.Core.Reach;

/// <summary>The TCP/IP settings of the Windows adapter: read back so they can be restored,
/// validated, and changed through netsh.</summary>
public static class AdapterIpSettings
{
    /// <summary>Reads the current settings from Windows. Whether the DNS servers come from
    /// DHCP is read from netsh, since the adapter properties do not tell.</summary>
    public static async Task<IpSettings> ReadAsync(AdapterInfo adapter)
    {
        // An unknown adapter, or one without IP properties, throws instead of yielding empty
        // settings.
        IPInterfaceProperties p = AdapterService.FindNic(adapter.Id)?.GetIPProperties()
                                  ?? throw new InvalidOperationException(
                                      $"Adapter {adapter.FriendlyName} not found.");

        bool dhcp = false;
        // When the interface has no IPv4, dhcp stays false and the address lists below come out
        // empty.
        try { dhcp = p.GetIPv4Properties().IsDhcpEnabled; }
        catch (NetworkInformationException) { /* interface without IPv4 → static, none */ }

        // PrefixLength 0 falls back to a prefix derived from the IPv4 mask through
        // IPv4Util.PrefixLength.
        var addresses = p.UnicastAddresses
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork
                        && !u.Address.ToString().StartsWith("169.254."))   // APIPA is not a setting
            .Select(u => new AdapterIPv4(u.Address,
                                         u.PrefixLength > 0 ? u.PrefixLength : IPv4Util.PrefixLength(u.IPv4Mask)))
            .ToList();

        var gateways = p.GatewayAddresses.Select(g => g.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !a.Equals(IPAddress.Any)).ToList();

        var dns = p.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();

        CommandResult origin = await Netsh.RunAsync(
            ["interface", "ipv4", "show", "dnsservers", $"name={adapter.IfIndex}"]);
        // DNS counts as automatic only if the adapter uses DHCP and the netsh text mentions DHCP
        // without saying "Statically Configured"; both matches ignore case.
        bool dnsDhcp = dhcp && origin.Output.Contains("DHCP", StringComparison.OrdinalIgnoreCase)
                            && !origin.Output.Contains("Statically Configured",
                                                      StringComparison.OrdinalIgnoreCase);

        return new IpSettings { Dhcp = dhcp, Addresses = addresses, Gateways = gateways,
                                Dns = dns, DnsFromDhcp = dnsDhcp };
    }

    // ---- validation & parsing ----

    /// <summary>Why this configuration cannot work, phrased so the user knows what to fix.
    /// <c>null</c> ⇒ applicable.</summary>
    public static string? Validate(IPAddress? ip, int prefix, IPAddress? gateway,
                                   IEnumerable<AdapterIPv4>? extras = null)
    {
        // Checks run in a fixed order and the first failure's message is returned.
        if (ip is null || ip.AddressFamily != AddressFamily.InterNetwork)
            return "Enter a valid IP address, e.g. 192.168.88.250.";
        if (prefix is < 1 or > 30)  // /31 and /32 are point-to-point masks, not a usable LAN
            return "The subnet mask must be between /1 and /30 (e.g. 255.255.255.0).";
        if (!IPv4Util.IsUsableHost(ip))
            return $"{ip} cannot be used as a device address.";

        uint mask = IPv4Util.MaskFromPrefix(prefix), a = IPv4Util.ToUInt(ip);
        if ((a & ~mask) == 0)
            return $"{ip} is the network address of its subnet; pick another one.";
        if ((a & ~mask) == ~mask)
            return $"{ip} is the broadcast address of its subnet; pick another one.";
        if (gateway is not null)
        {
            if (gateway.Equals(ip))
                return "The gateway cannot be the laptop's own address.";
            if (!IPv4Util.InSubnet(gateway, ip, prefix))
                return $"The gateway {gateway} is not in {IPv4Util.FromUInt(a & mask)}/{prefix}.";
        }
        foreach (AdapterIPv4 extra in extras ?? [])
        {
            // Each extra is checked like a main address without gateway or extras, so the
            // recursion goes one level deep, and its message is prefixed with the extra.
            string? reason = Validate(extra.Address, extra.PrefixLength, null);
            if (reason is not null) return $"Extra address {extra}: {reason}";
            // Extras are compared with the main address only here.
            if (extra.Address.Equals(ip))
                return $"Extra address {extra} is the same as the main address.";
        }
        return null;
    }

    public static int? ParseMask(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim().TrimStart('/');
        // A number outside 0..32, e.g. "33", gives null instead of being tried as an address.
        if (int.TryParse(text, out int prefix))
            return prefix is >= 0 and <= 32 ? prefix : null;
        if (!IPAddress.TryParse(text, out IPAddress? ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return null;
        int result = IPv4Util.PrefixLength(ip);            // reject `192.168.1.5`: not a mask
        // A dotted value is accepted only if rebuilding a mask from its computed prefix gives the
        // same 32-bit value.
        return IPv4Util.MaskFromPrefix(result) == IPv4Util.ToUInt(ip) ? result : null;
    }

    /// <summary>`ip` or `ip/prefix` or `ip/255.255.255.0` ⇒ (ip, prefix).</summary>
    public static AdapterIPv4? ParseAddress(string text, int defaultPrefix)
    {
        string[] parts = text.Trim().Split('/');
        if (!IPAddress.TryParse(parts[0], out IPAddress? ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return null;
        int prefix = defaultPrefix;
        if (parts.Length > 1 && ParseMask(parts[1]) is int p) prefix = p;
        return new AdapterIPv4(ip, prefix);
    }

    private static string Mask(int prefix) => IPv4Util.FromUInt(IPv4Util.MaskFromPrefix(prefix)).ToString();

    /// <summary>The netsh commands for a static configuration: the main address with its
    /// gateway, each extra address, then the DNS servers in order.</summary>
    public static List<string[]> StaticCommands(int ifIndex, AdapterIPv4 main, IPAddress? gateway,
                                                IReadOnlyList<IPAddress> dns,
                                                IReadOnlyList<AdapterIPv4> extras)
    {
        // netsh is given the interface index, not its friendly name.
        string name = $"name={ifIndex}";
        // "set address" replaces the existing addresses, so it comes first; extras added before it
        // would be removed again.
        var commands = new List<string[]>
        {
            new string[] { "interface", "ipv4", "set", "address", name, "source=static",
             $"address={main.Address}", "mask=" + Mask(main.PrefixLength),
             gateway is not null ? $"gateway={gateway}" : "gateway=none" }
        };
        foreach (AdapterIPv4 extra in extras)
            commands.Add(["interface", "ipv4", "add", "address", name,
                          $"address={extra.Address}", "mask=" + Mask(extra.PrefixLength)]);

        // An empty list clears the DNS servers with address=none.
        if (dns.Count == 0) commands.Add(["interface", "ipv4", "set", "dnsservers", name,
                                          "source=static", "address=none", "validate=no"]);
        else
        {
            // The first server replaces the list via "set"; the rest are appended with 1-based
            // indexes, e.g. three servers give set dns[0], add dns[1] index=2, add dns[2] index=3.
            commands.Add(["interface", "ipv4", "set", "dnsservers", name, "source=static",
                          $"address={dns[0]}", "register=primary", "validate=no"]);
            for (int i = 1; i < dns.Count; i++)
                commands.Add(["interface", "ipv4", "add", "dnsservers", name,
                              $"address={dns[i]}", $"index={i + 1}", "validate=no"]);
        }
        return commands;
    }

    /// <summary>Back to automatic addresses and DNS servers.</summary>
    public static List<string[]> DhcpCommands(int ifIndex) =>
        [["interface", "ipv4", "set", "address", $"name={ifIndex}", "source=dhcp"],
         ["interface", "ipv4", "set", "dnsservers", $"name={ifIndex}", "source=dhcp"]];

    public static List<string[]> RestoreCommands(int ifIndex, IpSettings s)
    {
        if (s.Dhcp)
        {   // Addresses from DHCP; DNS servers as they were, automatic or static.
            // Only the address command of the DHCP pair is used; DNS is decided below.
            var commands = new List<string[]> { DhcpCommands(ifIndex)[0] };
            if (s.DnsFromDhcp || s.Dns.Count == 0)
                commands.Add(DhcpCommands(ifIndex)[1]);
            else
                commands.AddRange(StaticCommands(ifIndex, new AdapterIPv4(IPAddress.Any, 24), null,
                                                 s.Dns, []).Skip(1));
            return commands;
        }
        // A static copy with no addresses falls back to full DHCP.
        if (s.Addresses.Count == 0) return DhcpCommands(ifIndex);
        // The first address is main with the first gateway; other addresses become extras, and
        // further gateways are not restored.
        return StaticCommands(ifIndex, s.Addresses[0],
                              s.Gateways.FirstOrDefault(), s.Dns, s.Addresses.Skip(1).ToList());
    }

    /// <summary>Runs the commands in order, logging each. Throws on the first refusal with
    /// what Windows said.</summary>
    public static async Task RunAsync(IEnumerable<string[]> commands, Action<string> log)
    {
        foreach (string[] args in commands)
        {
            // Commands that already succeeded stay applied when a later one fails.
            CommandResult r = await Netsh.RunAsync(args);
            log("netsh " + string.Join(" ", args) + (r.Ok ? "" : "  -> " + r.Output));
            if (!r.Ok) throw new InvalidOperationException("Windows refused the change: " + r.Output);
        }
    }

    /// <summary>The new address becomes effective asynchronously after the netsh commands
    /// report success. Waits up to about eight seconds until the adapter shows it.</summary>
    public static async Task WaitForAddressAsync(AdapterInfo adapter, IPAddress ip)
    {
        // 40 tries 200 ms apart give about eight seconds; after the last try it returns without
        // error whether or not the address appeared.
        for (int i = 0; i < 40; i++)
        {
            AdapterInfo current = AdapterService.Refresh(adapter);
            if (current.IPv4.Any(a => a.Address.Equals(ip))) return;
            await Task.Delay(200);
        }
    }
}

/// <summary>One kept copy of the adapter's original settings, across runs, so they can
/// always be restored. Saved once (never overwritten) as a JSON file.</summary>
public sealed class OriginalSettingsStore
{
    private readonly string _file;
    public OriginalSettingsStore(string file) => _file = file;

    /// <summary>
    /// The file's existence alone marks a saved copy; its content is not checked.
    /// </summary>
    public bool Has => File.Exists(_file);

    public void SaveIfNone(AdapterInfo adapter, IpSettings s)
    {
        // Once a copy exists, later calls keep it; only Clear allows a new save.
        if (Has) return;
        var dto = new Dto
        {
            InterfaceId = adapter.Id, InterfaceName = adapter.FriendlyName,
            Dhcp = s.Dhcp, DnsFromDhcp = s.DnsFromDhcp, SavedAt = DateTime.Now,
            Addresses = s.Addresses.Select(a => a.ToString()).ToList(),
            Gateways = s.Gateways.Select(g => g.ToString()).ToList(),
            Dns = s.Dns.Select(d => d.ToString()).ToList(),
        };
        // The folder is created first because WriteAllText does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Addresses are stored through AdapterIPv4.ToString and read back with ParseAddress, which
        // takes /24 when the text carries no prefix.
        File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(
            dto, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public (string InterfaceId, string InterfaceName, IpSettings Settings)? Load()
    {
        try
        {
            if (!Has) return null;
            Dto? d = System.Text.Json.JsonSerializer.Deserialize<Dto>(File.ReadAllText(_file));
            if (d is null) return null;
            // Addresses ParseAddress rejects are dropped, while a bad gateway or DNS entry makes
            // IPAddress.Parse throw and the catch returns null for the whole copy.
            return (d.InterfaceId, d.InterfaceName, new IpSettings
            {
                Dhcp = d.Dhcp, DnsFromDhcp = d.DnsFromDhcp,
                Addresses = d.Addresses.Select(a => AdapterIpSettings.ParseAddress(a, 24)!)
                             .Where(a => a is not null).ToList()!,
                Gateways = d.Gateways.Select(IPAddress.Parse).ToList(),
                Dns = d.Dns.Select(IPAddress.Parse).ToList(),
            });
        }
        catch { return null; }   // a malformed copy cannot be restored anyway
    }

    /// <summary>
    /// Errors are swallowed, so Clear on a missing or locked file is a no-op.
    /// </summary>
    public void Clear() { try { File.Delete(_file); } catch { } }

    /// <summary>
    /// Settings are held as strings for JSON; SavedAt is written but Load does not return it.
    /// </summary>
    private sealed class Dto
    {
        public string InterfaceId { get; set; } = "";
        public string InterfaceName { get; set; } = "";
        public bool Dhcp { get; set; }
        public bool DnsFromDhcp { get; set; }
        public DateTime SavedAt { get; set; }
        public List<string> Addresses { get; set; } = [];
        public List<string> Gateways { get; set; } = [];
        public List<string> Dns { get; set; } = [];
    }
}
