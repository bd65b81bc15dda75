using System.Buffers.Binary;
using NetFinder.Core.Capture;

namespace NetFinder.Core.Reach.UserStack;

/// <summary>
/// Construção e análise de quadros do nosso TCP artesanal. A ponte nunca serve o socket
/// real do host: cada conexão que um <see cref="VirtualHost"/> recebe é construída aqui,
/// byte a byte, num quadro Ethernet — e entra na pilha como se tivesse chegado pelo fio,
/// que é exatamente como chega na outra ponta.
/// </summary>
public static class Frames
{
    /// <summary>Quadro TCP completo (Ethernet + IP + TCP). IP com DF e TTL 64.</summary>
    public static byte[] Tcp(
        byte[] srcMac, byte[] dstMac,
        uint srcIp, uint dstIp, ushort ipId,
        ushort srcPort, ushort dstPort,
        uint seq, uint ack, TcpFlags flags, ushort window,
        ReadOnlySpan<byte> payload, ushort mssOption = 0)
    {
        // a opção MSS só vai no pacote que a anuncia.
        int optLen = mssOption > 0 ? 4 : 0;
        // Data offset counts only the 20-byte base header plus the 4-byte MSS option, so it is
        // always a multiple of 4 (5 or 6 words).
        int tcpLen = 20 + optLen + payload.Length;
        int ipLen = 20 + tcpLen;
        // Ethernet requires 60 bytes before the FCS; a bare ACK is 14+20+20 = 54, so it is
        // zero-padded to 60 while the IP total length keeps the true 40.
        var frame = new byte[Math.Max(60, 14 + ipLen)];

        dstMac.CopyTo(frame, 0);
        srcMac.CopyTo(frame, 6);
        frame[12] = 0x08; frame[13] = 0x00; // IPv4

        var ip = frame.AsSpan(14, 20);
        ip[0] = 0x45;                       // versão 4, cabeçalho de 5 palavras
        // Total length covers IP and TCP only, never the Ethernet padding; receivers use it to cut
        // the padding off.
        BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)ipLen);
        BinaryPrimitives.WriteUInt16BigEndian(ip[4..], ipId);
        ip[6] = 0x40;                       // DF: nada de fragmentar
        ip[8] = 64;                         // TTL
        ip[9] = 6;                          // TCP
        BinaryPrimitives.WriteUInt32BigEndian(ip[12..], srcIp);
        BinaryPrimitives.WriteUInt32BigEndian(ip[16..], dstIp);
        // The checksum field is still zero here because the array is fresh, which the checksum
        // over the header requires.
        BinaryPrimitives.WriteUInt16BigEndian(ip[10..], PacketBuilder.Checksum(ip));

        var tcp = frame.AsSpan(34, tcpLen);
        BinaryPrimitives.WriteUInt16BigEndian(tcp, srcPort);
        BinaryPrimitives.WriteUInt16BigEndian(tcp[2..], dstPort);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[4..], seq);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[8..], ack);
        // Data offset in 32-bit words in the high nibble: 20 bytes gives 0x50, 24 bytes with MSS
        // gives 0x60.
        tcp[12] = (byte)(((20 + optLen) / 4) << 4);
        tcp[13] = (byte)flags;
        BinaryPrimitives.WriteUInt16BigEndian(tcp[14..], window);
        if (optLen > 0)
        {
            // Option kind 2 and length 4, followed by the 16-bit MSS value.
            tcp[20] = 2; tcp[21] = 4;
            BinaryPrimitives.WriteUInt16BigEndian(tcp[22..], mssOption);
        }
        payload.CopyTo(tcp[(20 + optLen)..]);

        // checksum do segmento sobre o pseudo-cabeçalho
        var pseudo = new byte[12 + tcpLen];
        BinaryPrimitives.WriteUInt32BigEndian(pseudo, srcIp);
        BinaryPrimitives.WriteUInt32BigEndian(pseudo.AsSpan(4), dstIp);
        pseudo[9] = 6;
        BinaryPrimitives.WriteUInt16BigEndian(pseudo.AsSpan(10), (ushort)tcpLen);
        tcp.CopyTo(pseudo.AsSpan(12));
        // The checksum is written into the frame after computing over the copy, so the copy's zero
        // field stays valid.
        BinaryPrimitives.WriteUInt16BigEndian(tcp[16..], PacketBuilder.Checksum(pseudo));

        return frame;
    }

    /// <summary>Resposta ARP unicast: "<paramref name="ourIp"/> é nosso".</summary>
    public static byte[] ArpReply(byte[] ourMac, uint ourIp, byte[] toMac, uint toIp)
    {
        // The fixed 60 bytes hold 14 Ethernet bytes plus 28 ARP bytes, with the rest as
        // minimum-size padding.
        var f = new byte[60];
        toMac.CopyTo(f, 0);
        ourMac.CopyTo(f, 6);
        f[12] = 0x08; f[13] = 0x06;
        var a = f.AsSpan(14);
        BinaryPrimitives.WriteUInt16BigEndian(a, 1);        // htype ethernet
        BinaryPrimitives.WriteUInt16BigEndian(a[2..], 0x0800);
        // Hardware address length 6 and protocol address length 4, for Ethernet and IPv4.
        a[4] = 6; a[5] = 4;
        BinaryPrimitives.WriteUInt16BigEndian(a[6..], 2);   // reply
        ourMac.CopyTo(a[8..]);
        BinaryPrimitives.WriteUInt32BigEndian(a[14..], ourIp);
        toMac.CopyTo(a[18..]);
        BinaryPrimitives.WriteUInt32BigEndian(a[24..], toIp);
        return f;
    }

    /// <summary>Segmento TCP IPv4 extraído de um quadro; null se não é TCP.</summary>
    public static TcpSegment? ParseTcp(byte[] f)
    {
        // Needs at least the Ethernet header plus minimal IP and TCP headers, and EtherType
        // 0x0800.
        if (f.Length < 14 + 20 + 20 || f[12] != 0x08 || f[13] != 0x00)
            return null;
        var ip = f.AsSpan(14);
        if (ip[0] >> 4 != 4 || ip[9] != 6) return null;
        int ihl = (ip[0] & 0xF) * 4;
        int ipTotal = BinaryPrimitives.ReadUInt16BigEndian(ip[2..]);
        // The total length is checked against the captured bytes, so trailing Ethernet padding is
        // excluded and truncated frames are rejected.
        if (ipTotal > ip.Length || ihl < 20 || ipTotal < ihl + 20) return null;
        // Any set MF bit or fragment offset rejects the packet; only the DF bit is allowed.
        if ((BinaryPrimitives.ReadUInt16BigEndian(ip[6..]) & 0x3FFF) != 0)
            return null; // fragmento: não remontamos

        var tcp = ip[ihl..ipTotal];
        int tcpHl = (tcp[12] >> 4) * 4;
        if (tcpHl < 20 || tcpHl > tcp.Length) return null;

        ushort mss = 0;
        // Options are walked until End, bad length or header end; a malformed option stops the
        // scan and keeps any MSS already found.
        for (int i = 20; i < tcpHl;)
        {
            byte kind = tcp[i];
            if (kind == 0) break;
            if (kind == 1) { i++; continue; }
            // Any option other than NOP or End needs a length byte inside the header.
            if (i + 1 >= tcpHl) break;
            int len = tcp[i + 1];
            if (len < 2 || i + len > tcpHl) break;
            if (kind == 2 && len == 4)
                mss = BinaryPrimitives.ReadUInt16BigEndian(tcp[(i + 2)..]);
            i += len;
        }

        int payloadOff = 14 + ihl + tcpHl;
        return new TcpSegment(
            BinaryPrimitives.ReadUInt32BigEndian(ip[12..]),
            BinaryPrimitives.ReadUInt32BigEndian(ip[16..]),
            BinaryPrimitives.ReadUInt16BigEndian(tcp),
            BinaryPrimitives.ReadUInt16BigEndian(tcp[2..]),
            BinaryPrimitives.ReadUInt32BigEndian(tcp[4..]),
            BinaryPrimitives.ReadUInt32BigEndian(tcp[8..]),
            (TcpFlags)(tcp[13] & 0x1F),
            BinaryPrimitives.ReadUInt16BigEndian(tcp[14..]),
            mss,
            f.AsMemory(payloadOff, ipTotal - ihl - tcpHl));
    }
}
