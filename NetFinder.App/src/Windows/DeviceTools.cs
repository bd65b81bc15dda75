using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetFinder.App.Windows;

/// <summary>Ping and port check for the selected device.</summary>
public static class DeviceTools
{
    private static readonly Dictionary<int, string> PortNames = new()
    {
        [21] = "FTP", [22] = "SSH", [23] = "Telnet", [53] = "DNS", [80] = "HTTP", [443] = "HTTPS",
        [8080] = "HTTP", [8291] = "WinBox", [8443] = "HTTPS", [8728] = "RouterOS API",
    };

    /// <summary>Four pings, one line each, then the count of replies.</summary>
    public static async Task<string> PingAsync(IPAddress ip)
    {
        using var ping = new Ping();
        var lines = new List<string>();
        int replies = 0;
        for (int i = 0; i < 4; i++)
        {
            try
            {
                PingReply r = await ping.SendPingAsync(ip, 1000);
                if (r.Status == IPStatus.Success) replies++;
                lines.Add(r.Status == IPStatus.Success ? $"Reply from {ip}: {r.RoundtripTime} ms" : $"{ip}: {r.Status}");
            }
            catch (PingException ex)
            {
                lines.Add($"{ip}: {ex.InnerException?.Message ?? ex.Message}");
            }
        }
        lines.Add($"{replies} of 4 replies.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The ports among <paramref name="ports"/> that accept a TCP connection within
    /// <paramref name="timeout"/>, in the order given.</summary>
    public static async Task<IReadOnlyList<int>> CheckPortsAsync(IPAddress ip, IEnumerable<int> ports, TimeSpan timeout)
    {
        // All ports are tried at once, so the whole check takes one timeout at most.
        int[] open = await Task.WhenAll(ports.Distinct().Select(async port =>
        {
            using var client = new TcpClient(ip.AddressFamily);
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await client.ConnectAsync(ip, port, cts.Token);
                return port;
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                return -1;
            }
        }));
        return open.Where(p => p >= 0).ToList();
    }

    /// <summary>The port with its usual service, e.g. "80 (HTTP)".</summary>
    public static string PortLabel(int port) =>
        PortNames.TryGetValue(port, out string? name) ? $"{port} ({name})" : port.ToString();
}
