namespace NetFinder.Core.Reach.UserStack;

/// <summary>
/// One TCP segment read from a frame by <see cref="Frames.ParseTcp"/>. Addresses are IPv4 in host
/// order; Payload points into the captured frame, without Ethernet padding.
/// </summary>
public readonly record struct TcpSegment(
    uint SrcIp, uint DstIp, ushort SrcPort, ushort DstPort,
    uint Seq, uint Ack, TcpFlags Flags, ushort Window, ushort Mss,
    ReadOnlyMemory<byte> Payload);
