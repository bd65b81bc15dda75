namespace NetFinder.Core.Reach.UserStack;

/// <summary>
/// Uma conexão TCP que a ponte finge o lado do host da estação. Do outro lado, o
/// aparelho acredita que está falando com o SO dele; de fato, cada segmento trocado aqui
/// atravessa o fio como quadro Ethernet, endereçado, contado e cronometrado.
/// </summary>
public sealed class UserTcpConnection : IDisposable
{
    /// <summary>
    /// RTO drops to 400 ms after each new ACK and doubles on each timeout up to 4 s.
    /// </summary>
    private static readonly TimeSpan MinRto = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan MaxRto = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    private const ushort OurWindow = 65535;
    /// <summary>
    /// The 1360 cap also limits outgoing segments even when the peer announces a larger MSS.
    /// </summary>
    private const ushort OurMss = 1360;

    public uint RemoteIp { get; }
    public ushort RemotePort { get; }
    public ushort LocalPort { get; }

    /// <summary>Bytes da estação, em ordem e sem repetição (já remontados).</summary>
    public event Action<ReadOnlyMemory<byte>>? DataReceived;
    /// <summary>A estação disse que terminou de escrever: FIN dela.</summary>
    public event Action? RemoteClosed;
    /// <summary>A conexão terminou, com o motivo — nunca morre em silêncio.</summary>
    public event Action<string>? Closed;

    public Task Connected => _connected.Task;
    public bool IsClosed { get { lock (_lock) return _state == State.Closed; } }

    private readonly object _lock = new();
    private readonly VirtualHost _host;
    private readonly byte[] _remoteMac;
    private readonly TaskCompletionSource _connected =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly System.Threading.Timer _timer;

    private State _state;
    private readonly uint _iss;
    private uint _sndUna, _sndNxt, _rcvNxt;
    /// <summary>
    /// These stay in effect until a SYN-ACK updates them; 536 is used when the peer sends no MSS
    /// option.
    /// </summary>
    private int _peerWindow = 1460, _peerMss = 536;
    /// <summary>
    /// Index 0 is the byte at _sndUna, so acknowledged bytes are removed from the front.
    /// </summary>
    private readonly List<byte> _sendBuf = new(); // a partir de _sndUna
    private bool _closeRequested, _finSent, _finAcked, _remoteFin;
    private DateTime _lastActivity = DateTime.UtcNow;
    private DateTime _lastSend;
    private TimeSpan _rto = TimeSpan.FromSeconds(1);
    private int _synTries;

    internal UserTcpConnection(VirtualHost host, byte[] remoteMac,
                               uint remoteIp, ushort remotePort, ushort localPort)
    {
        _host = host; _remoteMac = remoteMac;
        RemoteIp = remoteIp; RemotePort = remotePort; LocalPort = localPort;
        _iss = (uint)Random.Shared.Next();
        // The SYN uses _iss, so the first data byte is _iss + 1.
        _sndUna = _iss; _sndNxt = _iss + 1; // conta o SYN

        // Ticks every 100 ms handle SYN retries, retransmission and the idle timeout.
        _timer = new System.Threading.Timer(_ => Tick(), null, 100, 100);
        host.Remember(this);
        SendSyn();
    }

    public void Send(ReadOnlySpan<byte> data)
    {
        lock (_lock)
        {
            if (_state == State.Closed || _closeRequested) return;
            // Data written before the handshake finishes waits here and is sent when the SYN-ACK
            // arrives.
            _sendBuf.AddRange(data.ToArray());
            TrySendLocked();
        }
    }

    /// <summary>FIN no nosso lado (mandamos tudo o que tínhamos para mandar primeiro).</summary>
    public void Close()
    {
        lock (_lock)
        {
            if (_state == State.Closed) return;
            _closeRequested = true;
            if (_state == State.Established) TrySendLocked();
        }
    }

    /// <summary>Aborta sem conversa: RST.</summary>
    public void Abort()
    {
        lock (_lock)
        {
            if (_state == State.Closed) return;
            // RST goes out under the lock, but Finish is called after it is released because it
            // raises events.
            Emit(_sndNxt, _rcvNxt, TcpFlags.Rst | TcpFlags.Ack, default);
        }
        Finish("aborted");
    }

    private void SendSyn()
    {
        _synTries++;
        Emit(_iss, 0, TcpFlags.Syn, default, mssOption: OurMss);
    }

    /// <summary>Empurra dados (e o FIN, se pedido) respeitando janela e MSS do outro lado.</summary>
    private void TrySendLocked()
    {
        if (_state != State.Established)
            return;

        // A zero window is treated as 1, so one byte still probes a peer that advertised zero.
        int window = Math.Max(1, Math.Min(_peerWindow, ushort.MaxValue));
        // The FIN's sequence number is left out, so inflight equals the offset of the next unsent
        // byte in _sendBuf.
        int inflight = (int)(_sndNxt - _sndUna) - (_finSent ? 1 : 0);
        int bufOffset = inflight;
        while (bufOffset < _sendBuf.Count && inflight < window)
        {
            // Each segment is limited by the smaller MSS and by the room left in buffer and
            // window.
            int n = Math.Min(Math.Min(_peerMss, OurMss),
                             Math.Min(_sendBuf.Count - bufOffset, window - inflight));
            var chunk = _sendBuf.GetRange(bufOffset, n).ToArray();
            Emit(_sndNxt, _rcvNxt, TcpFlags.Ack | TcpFlags.Psh, chunk);
            _sndNxt += (uint)n;
            bufOffset += n;
            inflight += n;
        }

        // FIN goes only after every buffered byte has been sent.
        if (_closeRequested && !_finSent && bufOffset >= _sendBuf.Count)
        {
            Emit(_sndNxt, _rcvNxt, TcpFlags.Fin | TcpFlags.Ack, default);
            _sndNxt += 1; // o FIN também ocupa um número de sequência
            _finSent = true;
        }
    }

    private void Emit(uint seq, uint ack, TcpFlags flags, ReadOnlySpan<byte> payload, ushort mssOption = 0)
    {
        // Only segments that take sequence space restart the retransmission clock, not bare ACKs.
        if (!payload.IsEmpty || (flags & (TcpFlags.Syn | TcpFlags.Fin)) != 0) _lastSend = DateTime.UtcNow;
        try
        {
            _host.SendFrame(Frames.Tcp(
                _host.Mac, _remoteMac, _host.IpUInt, RemoteIp, _host.NextIpId(),
                LocalPort, RemotePort, seq, ack, flags, OurWindow, payload, mssOption));
        }
        catch (Exception) { /* a rede por baixo caiu: o timer decide o destino da conexão */ }
    }

    /// <summary>Segmento vindo da estação. Chamado pela thread de captura da ponte.</summary>
    internal void OnSegment(in TcpSegment s)
    {
        ReadOnlyMemory<byte> data = default;
        bool gotConnected = false, gotRemoteFin = false;
        string? finish = null;

        lock (_lock)
        {
            // Every segment, even an ignored one, refreshes the idle timer.
            if (_state == State.Closed) return;
            _lastActivity = DateTime.UtcNow;

            if ((s.Flags & TcpFlags.Rst) != 0)
            {
                finish = _state == State.SynSent ? "connection refused" : "reset by the device";
                goto done;
            }

            if (_state == State.SynSent)
            {
                // só casa o SYN-ACK deste nosso SYN
                if ((s.Flags & (TcpFlags.Syn | TcpFlags.Ack)) != (TcpFlags.Syn | TcpFlags.Ack)
                    || s.Ack != _iss + 1)
                    goto done;

                _rcvNxt = s.Seq + 1;
                _sndUna = s.Ack;
                _peerWindow = s.Window;
                if (s.Mss > 0) _peerMss = s.Mss;
                _state = State.Established;
                _rto = TimeSpan.FromSeconds(1);
                // The handshake ACK is emitted inside the lock; Connected is completed only after
                // the lock is released.
                Emit(_sndNxt, _rcvNxt, TcpFlags.Ack, default);
                gotConnected = true;
                TrySendLocked(); // o que o programa já escreveu, agora autorizado
                goto done;
            }

            // acknowledgment dos nossos bytes (e do FIN)
            if ((s.Flags & TcpFlags.Ack) != 0 && SeqGt(s.Ack, _sndUna) && SeqLe(s.Ack, _sndNxt))
            {
                int freed = (int)(s.Ack - _sndUna);
                // The FIN's sequence number has no byte in _sendBuf, so it is removed from the
                // count of bytes to free.
                if (_finSent && s.Ack == _sndNxt) { _finAcked = true; freed--; }
                _sendBuf.RemoveRange(0, Math.Min(Math.Max(freed, 0), _sendBuf.Count));
                _sndUna = s.Ack;
                _rto = MinRto;
            }
            // The window is taken from every segment, even one with a stale ACK.
            _peerWindow = s.Window;

            int len = s.Payload.Length;
            bool fin = (s.Flags & TcpFlags.Fin) != 0;
            // A repeated SYN-ACK means our handshake ACK was lost, so it is acknowledged again.
            if (len > 0 || fin || (s.Flags & TcpFlags.Syn) != 0)
            {
                if (s.Seq == _rcvNxt) // na ordem: aceita
                {
                    if (len > 0)
                    {
                        data = s.Payload.ToArray();
                        _rcvNxt += (uint)len;
                    }
                    // A retransmitted FIN is acknowledged again but counted only once.
                    if (fin && !_remoteFin)
                    {
                        _remoteFin = true;
                        _rcvNxt += 1;
                        gotRemoteFin = true;
                    }
                }
                // fora da ordem (perda), repetido ou sobreposto: só reconhecemos
                // o que já está no buffer — o par retransmite o resto.
                Emit(_sndNxt, _rcvNxt, TcpFlags.Ack, default);
            }

            TrySendLocked();

            if (_finAcked && _remoteFin)
                finish = "closed";
        done:;
        }

        // Events fire outside the lock so handlers can call Send or Close without deadlock.
        if (gotConnected) _connected.TrySetResult(); // o connect do host aconteceu, de verdade
        if (!data.IsEmpty) DataReceived?.Invoke(data);
        if (gotRemoteFin) RemoteClosed?.Invoke();
        if (finish is not null) Finish(finish);
    }

    /// <summary>Retransmissão e ociosidade, numa thread só para isso.</summary>
    private void Tick()
    {
        string? finish = null;
        lock (_lock)
        {
            if (_state == State.Closed) return;
            var now = DateTime.UtcNow;

            if (_state == State.SynSent)
            {
                if (now - _lastSend > _rto)
                {
                    // After four SYNs and about 1+2+4+4 s with no reply, the connect fails.
                    if (_synTries >= 4) { finish = "no answer from the device"; goto done; }
                    _rto = Min(_rto * 2, MaxRto);
                    SendSyn();
                }
                goto done;
            }

            // retransmissão: nada confirmado no tempo do RTO → volta ao primeiro byte
            // sem confirmar (go-back-N; com RTO mínimo de 400 ms em LAN, é barato).
            if (_sndNxt != _sndUna && now - _lastSend > _rto)
            {
                // Go-back-N: _sndNxt rewinds, and TrySendLocked resends from buffer offset 0.
                _sndNxt = _sndUna;
                // Clearing _finSent lets the FIN be re-emitted after the data.
                if (_finSent && !_finAcked) _finSent = false;
                _rto = Min(_rto * 2, MaxRto);
                TrySendLocked();
            }

            if (now - _lastActivity > IdleTimeout)
                finish = "idle timeout";
        done:;
        }
        if (finish is not null) Finish(finish);
    }

    private void Finish(string reason)
    {
        lock (_lock)
        {
            // Only the first caller goes on, so the timer, Connected and Closed each run once.
            if (_state == State.Closed) return;
            _state = State.Closed;
        }
        _timer.Dispose();
        _connected.TrySetException(new IOException(reason));
        _host.Forget(this);
        Closed?.Invoke(reason);
    }

    public void Dispose() => Abort();

    /// <summary>a &gt; b em espaço de sequência de 32 bits (comparação circular).</summary>
    private static bool SeqGt(uint a, uint b) => unchecked((int)(a - b)) > 0;
    private static bool SeqLe(uint a, uint b) => unchecked((int)(a - b)) <= 0;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private enum State { SynSent, Established, Closed }
}
