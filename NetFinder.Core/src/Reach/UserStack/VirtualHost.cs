using System.Collections.Concurrent;
using NetFinder.Core.Capture;

namespace NetFinder.Core.Reach.UserStack;

/// <summary>
/// O host virtual que a ponte faz existir na rede: um par (MAC, IP) que só responde a ARP
/// e a conexões TCP empurradas pelo código ali dentro. Nenhum socket do host chega perto
/// do IP virtual; do lado da estação tudo funciona porque, ali, é um IP comum.
/// </summary>
public sealed class VirtualHost : IDisposable
{
    private readonly CaptureSession _capture;
    public byte[] Mac { get; }
    public System.Net.IPAddress Ip { get; }
    internal uint IpUInt { get; }

    private readonly ConcurrentDictionary<(uint remoteIp, ushort remotePort, ushort localPort), UserTcpConnection> _conns = new();
    private readonly ConcurrentDictionary<uint, byte[]> _arp = new(); // cache IP → MAC da rede
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<byte[]>> _arpWaiters = new();
    /// <summary>
    /// The counter is 32-bit and truncated to ushort, so the IP ID wraps at 65536.
    /// </summary>
    private int _ipId = Random.Shared.Next(0, ushort.MaxValue);
    private int _nextPort = Random.Shared.Next(40000, 60000);

    private VirtualHost(CaptureSession capture, byte[] mac, System.Net.IPAddress ip)
    {
        _capture = capture; Mac = mac; Ip = ip;
        IpUInt = Net.IPv4Util.ToUInt(ip);
    }

    public static VirtualHost Start(AdapterInfo adapter, System.Net.IPAddress ip)
    {
        // só o que interessa ao host virtual: ARP e o tráfego destinado a ele
        var cs = CaptureSession.Open(adapter, $"arp or (ip dst host {ip} and tcp)", 50, 20000);
        var host = new VirtualHost(cs, adapter.Mac, ip);
        cs.PacketArrived += host.OnPacket;
        cs.Start();
        return host;
    }

    internal void SendFrame(byte[] frame) => _capture.Send(frame);

    /// <summary>
    /// Interlocked lets many connections' timers and capture threads send at the same time.
    /// </summary>
    internal ushort NextIpId() => (ushort)Interlocked.Increment(ref _ipId);

    internal void Remember(UserTcpConnection c) => _conns[(c.RemoteIp, c.RemotePort, c.LocalPort)] = c;
    internal void Forget(UserTcpConnection c) => _conns.TryRemove((c.RemoteIp, c.RemotePort, c.LocalPort), out _);

    /// <summary>
    /// MAC de um host da rede, por ARP feito <b>a partir do host virtual</b> — nunca do
    /// seu IP real: replies dirigidas ao IP real cairiam direto na pilha do host.
    /// </summary>
    public async Task<byte[]> ResolveAsync(System.Net.IPAddress ip, CancellationToken ct = default)
    {
        uint key = Net.IPv4Util.ToUInt(ip);
        if (_arp.TryGetValue(key, out var cached))
            return cached;

        // ARP feito daqui: nenhum socket do host chega perto desse IP
        var tcs = _arpWaiters.GetOrAdd(key, _ => new TaskCompletionSource<byte[]>(
            TaskCreationOptions.RunContinuationsAsynchronously));

        // Up to three requests are sent one second apart; a reply from any of them completes the
        // task.
        for (int attempt = 0; attempt < 3 && !tcs.Task.IsCompleted; attempt++)
        {
            SendFrame(PacketBuilder.ArpRequest(Mac, Ip, ip));
            // WhenAny does not throw on cancellation, so a cancelled token is checked after the wait.
            await Task.WhenAny(tcs.Task, Task.Delay(1000, ct));
            ct.ThrowIfCancellationRequested();
        }
        if (!tcs.Task.IsCompleted)
            throw new IOException($"{ip} does not answer ARP from {Ip}.");
        return await tcs.Task;
    }

    /// <summary>Conexão nova com o lado da estação: nasce por baixo (o par responde nosso SYN).</summary>
    public UserTcpConnection Connect(System.Net.IPAddress remote, ushort port, byte[] remoteMac)
    {
        // Ports wrap within 40000-59999; the modulo applies to the int counter, so once it goes
        // negative the result can fall below 40000.
        ushort localPort = (ushort)(40000 + Interlocked.Increment(ref _nextPort) % 20000);
        // The constructor registers the connection (Remember) before it sends the SYN, so a very
        // fast SYN-ACK finds its entry.
        return new UserTcpConnection(this, remoteMac, Net.IPv4Util.ToUInt(remote), port, localPort);
    }

    private void OnPacket(PacketContext p)
    {
        var f = p.Data;
        // nosso próprio quadro, refletido: ouvir a si mesmo mascararia o ARP alheio
        // e enche a fila de trabalho à toa.
        if (p.SourceMac.AsSpan().SequenceEqual(Mac))
            return;
        // 42 bytes is 14 of Ethernet plus 28 of ARP for IPv4.
        if (f.Length >= 42 && f[12] == 0x08 && f[13] == 0x06)
        {
            HandleArp(f);
            return;
        }
        // Lookup uses the peer's address and port with our local port, the same key Connect
        // stores.
        if (Frames.ParseTcp(f) is { } seg
            && seg.DstIp == IpUInt
            && _conns.TryGetValue((seg.SrcIp, seg.SrcPort, seg.DstPort), out var conn))
            conn.OnSegment(seg);
    }

    private void HandleArp(byte[] f)
    {
        var a = f.AsSpan(14);
        int op = (a[6] << 8) | a[7];
        var senderMac = a.Slice(8, 6).ToArray();
        uint senderIp = (uint)(a[14] << 24 | a[15] << 16 | a[16] << 8 | a[17]);
        uint targetIp = (uint)(a[24] << 24 | a[25] << 16 | a[26] << 8 | a[27]);

        // aprende o MAC do remetente; e se alguém estava esperando por ele, acorda
        if (senderIp != 0 && Net.MacUtil.IsUsableDeviceMac(senderMac))
        {
            _arp[senderIp] = senderMac;
            if (_arpWaiters.TryRemove(senderIp, out var tcs))
                tcs.TrySetResult(senderMac);
        }

        // pedido pelo IP virtual: respondemos que é nosso
        if (op == 1 && targetIp == IpUInt && senderIp != 0 && senderIp != IpUInt)
            SendFrame(Frames.ArpReply(Mac, IpUInt, senderMac, senderIp));
    }

    public void Dispose()
    {
        // ToList takes a snapshot, because Abort removes entries through Forget.
        foreach (var c in _conns.Values.ToList()) c.Abort();
        _capture.Dispose();
    }
}
