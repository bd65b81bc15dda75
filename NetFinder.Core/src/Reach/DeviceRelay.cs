using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using NetFinder.Core.Capture;
using NetFinder.Core.Reach.UserStack;

namespace NetFinder.Core.Reach;

/// <summary>Reaches one device through a virtual address on the NIC's subnet without
/// changing how Windows sees the computer: a userspace stack answers for the virtual
/// address, and each device port is offered as a port on 127.0.0.1.</summary>
public sealed class DeviceRelay : IDisposable
{
    private readonly VirtualHost _host;
    private readonly byte[] _deviceMac;
    /// <summary>
    /// Listening on port 0 gives each device port a free ephemeral loopback port.
    /// </summary>
    private readonly Dictionary<int, TcpListener> _listeners = new();   // device port → 127.0.0.1:port
    private readonly CancellationTokenSource _cts = new();
    private readonly Action<string> _log;

    public IPAddress Device { get; }
    public IPAddress VirtualIp => _host.Ip;
    public IReadOnlyDictionary<int, int> Ports =>
        _listeners.ToDictionary(kv => kv.Key, kv => ((IPEndPoint)kv.Value.LocalEndpoint).Port);

    private DeviceRelay(VirtualHost host, IPAddress device, byte[] deviceMac, Action<string> log)
    {
        _host = host; Device = device; _deviceMac = deviceMac; _log = log;
    }

    public static async Task<DeviceRelay> StartAsync(
        AdapterInfo adapter, IPAddress device, IPAddress virtualIp,
        IEnumerable<int> ports, Action<string> log, CancellationToken ct = default)
    {
        VirtualHost host = VirtualHost.Start(adapter, virtualIp);
        try
        {
            // The device's MAC is resolved before any listener accepts a connection.
            byte[] mac = await host.ResolveAsync(device, ct);
            var relay = new DeviceRelay(host, device, mac, log);
            // Distinct keeps a repeated port from opening a second listener that would replace the
            // first in the map.
            foreach (int port in ports.Distinct())
            {
                TcpListener listener = new(IPAddress.Loopback, 0);
                listener.Start();
                relay._listeners[port] = listener;
                _ = relay.AcceptLoopAsync(listener, port);
            }
            log($"Reaching {device} as {virtualIp} (only that device sees this address; Windows settings are unchanged). " +
                string.Join(", ", relay.Ports.Select(kv => $"port {kv.Key} -> 127.0.0.1:{kv.Value}")));
            return relay;
        }
        catch { host.Dispose(); throw; }
    }

    public string LocalUrl(bool https)
    {
        int port = https ? 443 : 80;
        // Returns an empty string when that port is not relayed.
        return Ports.TryGetValue(port, out int mapped) ? $"{(https ? "https" : "http")}://127.0.0.1:{mapped}/" : "";
    }

    private async Task AcceptLoopAsync(TcpListener listener, int remotePort)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation or a stopped listener throws here, which ends the loop.
            try { tcp = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch { break; }
            _ = HandleAsync(tcp, remotePort, ((IPEndPoint)listener.LocalEndpoint).Port);
        }
    }

    /// <summary>Rewrites the two HTTP headers that name an address: the `Host:` header the
    /// browser sends (ours → the device's), and `Location:` redirects the device sends back
    /// (the device's → ours, port included). Every other byte, including the bodies a device
    /// serves, passes unchanged.</summary>
    private sealed class HttpRewriter(IPAddress device, int localPort, int remotePort)
    {
        private readonly byte[] _localHost = Encoding.ASCII.GetBytes($"Host: 127.0.0.1:{localPort}\r\n");
        /// <summary>
        /// The default port 80 is left out of Host and Location, as browsers send it.
        /// </summary>
        private readonly byte[] _deviceHost = Encoding.ASCII.GetBytes(remotePort == 80
            ? $"Host: {device}\r\n" : $"Host: {device}:{remotePort}\r\n");
        private readonly byte[] _deviceUrl = Encoding.ASCII.GetBytes(remotePort == 80
            ? $"Location: http://{device}/" : $"Location: http://{device}:{remotePort}/");
        private readonly byte[] _localUrl = Encoding.ASCII.GetBytes($"Location: http://127.0.0.1:{localPort}/");

        public ReadOnlyMemory<byte> FromBrowser(ReadOnlyMemory<byte> d) => ReplaceInHeaders(d, _localHost, _deviceHost);

        public ReadOnlyMemory<byte> FromDevice(ReadOnlyMemory<byte> d)
        {
            // Only a chunk starting with the status line is searched, so headers split across
            // reads pass unchanged.
            if (!StartsWith(d.Span, "HTTP/1."u8)) return d;          // a body, never rewritten
            return ReplaceInHeaders(d, _deviceUrl, _localUrl);
        }

        private static bool StartsWith(ReadOnlySpan<byte> d, ReadOnlySpan<byte> prefix) =>
            d.Length >= prefix.Length && d[..prefix.Length].SequenceEqual(prefix);

        /// <summary>Substitutes in the header block only and only when an ASCII, case-
        /// insensitive match is present; otherwise the same memory returns.</summary>
        private static ReadOnlyMemory<byte> ReplaceInHeaders(ReadOnlyMemory<byte> data, byte[] find, byte[] replace)
        {
            ReadOnlySpan<byte> s = data.Span;
            int headerEnd = s.IndexOf("\r\n\r\n"u8);
            // With no blank line in the chunk, the whole chunk is searched as headers. The last
            // header keeps its line ending, so a Host: sent last (or alone) still matches.
            ReadOnlySpan<byte> headers = headerEnd < 0 ? s : s[..(headerEnd + 2)];
            int at = IndexOfIgnoreCase(headers, find);
            if (at < 0) return data;
            byte[] output = new byte[data.Length - find.Length + replace.Length];
            s[..at].CopyTo(output);
            replace.CopyTo(output, at);
            s[(at + find.Length)..].CopyTo(output.AsSpan(at + replace.Length));
            return output;
        }

        private static int IndexOfIgnoreCase(ReadOnlySpan<byte> hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                for (; j < needle.Length; j++)
                    if (char.ToLowerInvariant((char)hay[i + j]) != char.ToLowerInvariant((char)needle[j])) break;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }

    private async Task HandleAsync(TcpClient client, int remotePort, int localPort)
    {
        using TcpClient _ = client;
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        UserTcpConnection conn = _host.Connect(Device, (ushort)remotePort, _deviceMac);

        var toClient = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // Only ports 80 and 8080 are rewritten. Every other port is relayed byte for byte.
        HttpRewriter? rewriter = remotePort is 80 or 8080 ? new HttpRewriter(Device, localPort, remotePort) : null;
        // The unbounded channel keeps the stack's callbacks from ever blocking on a slow browser.
        conn.DataReceived += d => toClient.Writer.TryWrite(rewriter?.FromDevice(d) ?? d);
        conn.RemoteClosed += () => toClient.Writer.TryComplete();
        conn.Closed += reason => toClient.Writer.TryComplete();

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Gives up after 10 s without a handshake and aborts the half-open connection.
            await conn.Connected.WaitAsync(timeout.Token);
        }
        catch (Exception e)
        {
            _log($"{Device}:{remotePort}: could not connect ({(e is OperationCanceledException ? "no answer" : e.Message)}).");
            conn.Abort();
            return;
        }

        Task down = Task.Run(async () =>
        {
            try
            {
                await foreach (ReadOnlyMemory<byte> chunk in toClient.Reader.ReadAllAsync(_cts.Token))
                    await stream.WriteAsync(chunk, _cts.Token);
                client.Client.Shutdown(SocketShutdown.Send);   // client sees our FIN after its data
            }
            catch { /* client gone: its own close cleans up */ }
        });

        byte[] buf = new byte[16 * 1024];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buf, _cts.Token)) > 0)
            {
                ReadOnlyMemory<byte> outbound = buf.AsMemory(0, n);
                if (rewriter is not null) outbound = rewriter.FromBrowser(outbound);
                conn.Send(outbound.Span);
            }
            // Half-close: the device can still answer after the browser's FIN, so the down task is
            // awaited before the final abort check.
            conn.Close();                      // client FIN → ours
        }
        catch { conn.Abort(); }
        await down;
        if (!conn.IsClosed) conn.Abort();      // client vanished without a FIN
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loops and copies before the listeners and the stack go
        // away.
        _cts.Cancel();
        foreach (TcpListener l in _listeners.Values) { try { l.Stop(); } catch { } }
        _host.Dispose();
    }
}
