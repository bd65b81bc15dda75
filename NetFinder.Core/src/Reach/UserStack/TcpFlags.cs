/*
 * Names the five TCP header flag bits as a combinable byte enum.
 */
namespace NetFinder.Core.Reach.UserStack;

[Flags]
public enum TcpFlags : byte
{
    /// <summary>
    /// The values are the TCP header bit positions, so SYN with ACK is 0x12.
    /// </summary>
    Fin = 0x01, Syn = 0x02, Rst = 0x04, Psh = 0x08, Ack = 0x10
}
