using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace NetFinder.Core.Capture;

/// <summary>
/// Owns one live Npcap handle: opens it promiscuous (falling back to normal
/// mode when the adapter refuses), delivers filtered Ethernet frames and
/// sends rate-limited frames.
/// </summary>
public sealed class CaptureSession : IDisposable
{
    /// <summary>
    /// Broadcast and multicast IPv4 plus the listed UDP ports, ARP, ICMPv6 and three link-layer
    /// markers; unicast IPv4 outside those ports is not delivered.
    /// </summary>
    public const string DefaultFilter =
        "arp or icmp6 or ether proto 0x88cc or ether proto 0x9000 or ether dst 01:00:0c:cc:cc:cc or (udp and (port 67 or port 68 or port 137 or port 138 or port 1900 or port 5353 or port 5678 or port 10001)) or (ip and (ether broadcast or ether multicast))";

    private readonly LibPcapLiveDevice _device;
    private readonly RateLimiter _limiter, _unicastLimiter;
    private bool _capturing;

    public event Action<PacketContext>? PacketArrived;

    /// <summary>True when promiscuous mode actually engaged.</summary>
    public bool Promiscuous { get; }

    /// <summary>Default send ceilings (frames/s) by link type, for
    /// broadcast/multicast and for unicast frames.</summary>
    public const int DefaultWiredRate = 500;
    /// <summary>
    /// Wireless defaults sit lower than wired ones for both kinds of frame.
    /// </summary>
    public const int DefaultWirelessRate = 150;
    public const int DefaultWiredUnicastRate = 2000;
    public const int DefaultWirelessUnicastRate = 800;

    /// <summary>The current broadcast/unicast ceilings (frames/s).</summary>
    public double MaxPacketsPerSecond => _limiter.PerSecond;
    public double MaxUnicastPerSecond => _unicastLimiter.PerSecond;

    /// <summary>Held across each SendPacket so only one frame is handed to
    /// Npcap at a time.</summary>
    private readonly object _sendLock = new();

    private CaptureSession(LibPcapLiveDevice device, bool promiscuous,
        double maxPacketsPerSecond, double maxUnicastPerSecond)
    {
        _device = device;
        Promiscuous = promiscuous;
        _limiter = new RateLimiter(maxPacketsPerSecond);
        _unicastLimiter = new RateLimiter(maxUnicastPerSecond);
    }

    /// <summary>
    /// A rate of zero or less picks the default for the adapter's link type.
    /// </summary>
    public static CaptureSession Open(AdapterInfo adapter, string filter = DefaultFilter,
        double maxPacketsPerSecond = 0, double maxUnicastPerSecond = 0)
    {
        if (maxPacketsPerSecond <= 0)
            maxPacketsPerSecond = adapter.IsWireless ? DefaultWirelessRate : DefaultWiredRate;
        if (maxUnicastPerSecond <= 0)
            maxUnicastPerSecond = adapter.IsWireless ? DefaultWirelessUnicastRate : DefaultWiredUnicastRate;
        // Looked up again by pcap name because the device list is rebuilt, and the adapter may
        // have gone since it was listed.
        var device = CaptureDeviceList.New().OfType<LibPcapLiveDevice>()
            .FirstOrDefault(d => string.Equals(d.Name, adapter.PcapName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                $"Adapter '{adapter.FriendlyName}' is no longer available to Npcap.");

        var promiscuous = true;
        try
        {
            // The 50 ms read timeout bounds how long a captured frame can wait before it is
            // delivered.
            device.Open(new DeviceConfiguration
            {
                Mode = DeviceModes.Promiscuous,
                ReadTimeout = 50
            });
        }
        catch (PcapException)
        {
            // Some adapters refuse promiscuous mode; fall back to normal.
            promiscuous = false;
            // If normal mode also fails, the exception goes to the caller and Promiscuous is never
            // reported.
            device.Open(new DeviceConfiguration
            {
                Mode = DeviceModes.None,
                ReadTimeout = 50
            });
        }
        // Throws on an invalid filter expression, after the device has already been opened, so the
        // handle is closed before the error goes to the caller.
        try { device.Filter = filter; }
        catch { device.Close(); throw; }
        return new CaptureSession(device, promiscuous, maxPacketsPerSecond, maxUnicastPerSecond);
    }

    public void Start()
    {
        // Prevents subscribing OnArrival twice, which would deliver every frame twice.
        if (_capturing)
            return;
        _device.OnPacketArrival += OnArrival;
        // A capture that fails to start closes its handle, as Open does on a refused filter,
        // since the caller is left with no running session to stop.
        try { _device.StartCapture(); }
        catch { Dispose(); throw; }
        _capturing = true;
    }

    private void OnArrival(object sender, PacketCapture e)
    {
        try
        {
            var raw = e.GetPacket();
            // Non-Ethernet link layers are dropped because PacketContext parses everything as
            // Ethernet.
            if (raw.LinkLayerType != LinkLayers.Ethernet)
                return;
            // Handlers run on the capture thread; an exception thrown by one is swallowed here
            // too.
            PacketArrived?.Invoke(new PacketContext(raw.Data, raw.Timeval.Date.ToLocalTime()));
        }
        catch { /* one bad frame must not kill the stream */ }
    }

    /// <summary>Rate-limited write: unicast frames draw from the unicast
    /// bucket, broadcast/multicast frames from the other one. Blocks until a
    /// token is available.</summary>
    public void Send(byte[] frame)
    {
        // Bit 0 of the first destination byte is the group bit, so 0 means unicast. Frames shorter
        // than 6 bytes count as broadcast.
        var limiter = frame.Length >= 6 && (frame[0] & 1) == 0
                      ? _unicastLimiter : _limiter;
        // Acquire returns false only after Close, so a Send blocked during Dispose ends with
        // OperationCanceledException.
        if (!limiter.Acquire())
            throw new OperationCanceledException("Capture closed.");
        lock (_sendLock)
            _device.SendPacket(frame);
    }

    public void Dispose()
    {
        // Closing the limiters first releases any sender blocked in Acquire before the device goes
        // away.
        _limiter.Close();
        _unicastLimiter.Close();
        try
        {
            if (_capturing)
            {
                _device.OnPacketArrival -= OnArrival;
                _device.StopCapture();
            }
        }
        catch { }
        try { _device.Close(); } catch { }
    }
}
