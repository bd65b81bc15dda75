using System.Net;
using System.Net.Sockets;

namespace NetFinder.Core.Net;

/// <summary>Conversões e operações de sub-rede em IPv4.</summary>
public static class IPv4Util
{
    public static uint ToUInt(IPAddress ip)
    {
        // Assumes IPv4: an IPv6 address would be read from its first four bytes only.
        var b = ip.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    public static IPAddress FromUInt(uint v)
        => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

    /// <summary>Tamanho do prefixo (0-32) a partir da máscara de rede.</summary>
    public static int PrefixLength(IPAddress mask)
    {
        uint v = ToUInt(mask);
        int n = 0;
        while ((v & 0x80000000) != 0) { n++; v <<= 1; }
        return n;
    }

    public static uint MaskFromPrefix(int prefix)
        => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);

    public static bool InSubnet(IPAddress ip, IPAddress network, int prefix)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork
            || network.AddressFamily != AddressFamily.InterNetwork)
            return false;
        uint mask = MaskFromPrefix(prefix);
        return (ToUInt(ip) & mask) == (ToUInt(network) & mask);
    }

    /// <summary>Chave /24 de um IP (para classificar sub-rede de gateways candidatos).</summary>
    public static string Slash24Key(this IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return $"{b[0]}.{b[1]}.{b[2]}.0/24";
    }

    public static IPAddress WithHost(this IPAddress ip, byte host)
    {
        var b = ip.GetAddressBytes();
        b[3] = host;
        return new IPAddress(b);
    }

    /// <summary>Endereço IPv4 útil para pingar: não é 0.x, loopback, multicast nem broadcast.</summary>
    public static bool IsUsableHost(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        // Rejects 0.x, 127.x and everything from 224 up, which covers multicast and reserved space
        // and also 255.255.255.255.
        if (b[0] == 0 || b[0] == 127 || b[0] >= 224) return false;
        if (ip.Equals(IPAddress.Broadcast)) return false;
        return true;
    }

    /// <summary>Ordenação numérica (para listar IPs depois de ping sweep).</summary>
    public static uint SortKey(IPAddress? ip)
        => ip is { AddressFamily: AddressFamily.InterNetwork } ? ToUInt(ip) : uint.MaxValue;
}
