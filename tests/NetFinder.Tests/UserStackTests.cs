/*
 * Checks that a TCP frame built by Frames parses back into the same fields, MSS option and
 * payload.
 */
using NetFinder.Core.Reach.UserStack;

namespace NetFinder.Tests;

public class UserStackTests
{
    [Fact]
    public void TcpFrameReadsBackWithoutItsPadding()
    {
        byte[] frame = Frames.Tcp(TestKit.OurMac, TestKit.Mac("02:00:00:00:00:02"), 0x0A630002, 0xC0A85801, 7,
            40001, 80, 1000, 2000, TcpFlags.Syn | TcpFlags.Ack, 4096, "hi"u8, mssOption: 1360);
        Assert.Equal(60, frame.Length);

        TcpSegment s = Frames.ParseTcp(frame)!.Value;
        // The expected value reuses s.Payload, so this comparison covers only the other fields;
        // the bytes are checked next.
        Assert.Equal(new TcpSegment(0x0A630002, 0xC0A85801, 40001, 80, 1000, 2000,
            TcpFlags.Syn | TcpFlags.Ack, 4096, 1360, s.Payload), s);
        Assert.Equal("hi"u8.ToArray(), s.Payload.ToArray());
    }
}
