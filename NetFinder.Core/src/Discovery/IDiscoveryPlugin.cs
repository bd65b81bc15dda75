using NetFinder.Core.Capture;

namespace NetFinder.Core.Discovery;

/// <summary>
/// A protocol that can learn about hosts from captured frames and from its
/// own active probing.
/// </summary>
public interface IDiscoveryPlugin
{
    string Name { get; }
    /// <summary>
    /// Called on the capture thread for every delivered frame.
    /// </summary>
    void OnPacket(PacketContext packet, ScanContext ctx);
    Task RunActiveAsync(ScanContext ctx, CancellationToken ct);
}

/// <summary>
/// Opt-in interface for plugins that want to see frames this process sent.
/// </summary>
public interface IOwnFrameObserver
{
    /// <summary>
    /// Receives frames sent by this process, kept apart from OnPacket.
    /// </summary>
    void OnOwnPacket(PacketContext packet, ScanContext ctx);
}
