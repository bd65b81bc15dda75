using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using NetFinder.Core.Reach;

namespace NetFinder.App.Windows;

/// <summary>
/// The temporary addresses an earlier run added to an adapter, as recorded in the state file.
/// They are removed through netsh and dropped from the file; one that could not be removed and is
/// still assigned stays recorded, so the next start tries again.
/// </summary>
public sealed class TempIpManager
{
    /// <summary>One temporary address and the interface index it was added to.</summary>
    public sealed record Entry(int IfIndex, string Address);

    private readonly string _stateFile;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly List<Entry> _entries;

    public TempIpManager(string stateFile, Action<string> log)
    {
        _stateFile = stateFile;
        _log = log;
        try
        {
            _entries = File.Exists(stateFile)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(stateFile)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            log($"Could not read {stateFile}: {ex.Message}");
            _entries = [];
        }
    }

    /// <summary>The recorded temporary addresses.</summary>
    public IReadOnlyList<Entry> Current { get { lock (_lock) return _entries.ToList(); } }

    public bool HasLeftovers => Current.Count > 0;

    /// <summary>Removes every recorded address; returns how many netsh removed.</summary>
    public async Task<int> RemoveAllAsync()
    {
        int removed = 0;
        foreach (Entry e in Current)
        {
            CommandResult r = await Netsh.RunAsync(
                ["interface", "ipv4", "delete", "address", $"name={e.IfIndex}", $"address={e.Address}"]);
            if (r.Ok) removed++;
            else if (IsAssigned(e.Address))
            {
                _log($"Could not remove temporary IP {e.Address}: {r.Output}");
                continue;
            }
            lock (_lock) _entries.Remove(e);
        }
        Save();
        return removed;
    }

    /// <summary>For shutdown: removes the addresses, waiting at most <paramref name="timeout"/>.</summary>
    public void RemoveAllBlocking(TimeSpan timeout)
    {
        if (!HasLeftovers) return;
        try { Task.Run(RemoveAllAsync).Wait(timeout); }
        catch (AggregateException ex) { _log("Removing temporary IPs: " + ex.InnerException?.Message); }
    }

    private static bool IsAssigned(string address) =>
        NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            n.GetIPProperties().UnicastAddresses.Any(u => u.Address.ToString() == address));

    private void Save()
    {
        IReadOnlyList<Entry> entries = Current;
        try
        {
            if (entries.Count == 0) File.Delete(_stateFile);
            else File.WriteAllText(_stateFile, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"Could not write {_stateFile}: {ex.Message}");
        }
    }
}
