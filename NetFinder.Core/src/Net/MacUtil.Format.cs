namespace NetFinder.Core.Net;

public static partial class MacUtil
{
    /// <summary>Lower-case with colons, e.g. "a4:2b:b0:12:34:56"; <see cref="Parse"/> reads it back.</summary>
    public static string Format(ReadOnlySpan<byte> mac)
        => string.Join(':', mac.ToArray().Select(b => b.ToString("x2")));
}
