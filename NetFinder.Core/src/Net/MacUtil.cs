/*
 * Turns MAC text into six bytes and classifies MAC bytes by the first octet's multicast and
 * locally administered bits and by being all zero.
 */
using System.Net.NetworkInformation;

namespace NetFinder.Core.Net;

public static partial class MacUtil
{
    /// <summary>Formata como aa:bb:cc:dd:ee:ff (minúsculo).</summary>
    public static string Format(PhysicalAddress mac)
        => Format(mac.GetAddressBytes());

    /// <summary>Aceita AA-BB-..., aa:bb:..., AABBCC... e variações; null se inválido.</summary>
    public static byte[]? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Keeps only hex digits, so any separators vanish: "AA-BB-CC-DD-EE-FF" becomes
        // "AABBCCDDEEFF".
        string hex = new(text.Where(Uri.IsHexDigit).ToArray());
        // Twelve hex digits make exactly six bytes; any other count returns null.
        if (hex.Length != 12) return null;
        return Convert.FromHexString(hex);
    }

    public static bool IsLocallyAdministered(ReadOnlySpan<byte> mac)
        => mac.Length >= 1 && (mac[0] & 0b_0000_0010) != 0;

    public static bool IsMulticast(ReadOnlySpan<byte> mac)
        => mac.Length >= 1 && (mac[0] & 0b_0000_0001) != 0;

    public static bool IsZero(ReadOnlySpan<byte> mac)
    {
        // An empty span has no nonzero byte, so it counts as zero.
        foreach (var b in mac) if (b != 0) return false;
        return true;
    }

    /// <summary>MAC plausível de um dispositivo real (unicast, não-zero).</summary>
    public static bool IsUsableDeviceMac(ReadOnlySpan<byte> mac)
        => mac.Length == 6 && !IsMulticast(mac) && !IsZero(mac);
}
