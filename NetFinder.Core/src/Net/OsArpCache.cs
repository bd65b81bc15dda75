/*
 * Reads the Windows IPv4 ARP table through iphlpapi's GetIpNetTable and returns IPv4-to-MAC pairs
 * for one interface, sizing the buffer first, then filling it.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace NetFinder.Core.Net;

public static class OsArpCache
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPNETROW
    {
        public int dwIndex;
        public int dwPhysAddrLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] bPhysAddr;
        public uint dwAddr;
        public int dwType;
    }

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpNetTable(nint table, ref int size, bool order);

    /// <summary>Reads the OS ARP cache (IPv4→MAC) for an interface.</summary>
    public static IReadOnlyList<(IPAddress Ip, byte[] Mac)> Read(int ifIndex)
    {
        var res = new List<(IPAddress, byte[])>();
        int size = 0;
        // The first call passes no buffer, so it only writes the needed byte count into size.
        GetIpNetTable(nint.Zero, ref size, false);
        if (size <= 0) return res;
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpNetTable(buf, ref size, false) != 0) return res;
            int count = Marshal.ReadInt32(buf);
            int rowSize = Marshal.SizeOf<MIB_IPNETROW>();
            for (int i = 0; i < count; i++)
            {
                // The buffer begins with a 4-byte row count, so row i starts at 4 + i * rowSize;
                // with 24-byte rows, row 2 sits at offset 52.
                var row = Marshal.PtrToStructure<MIB_IPNETROW>(buf + 4 + i * rowSize);
                if (row.dwIndex != ifIndex) continue;
                if (row.dwType == 2 /* invalid */) continue;
                if (row.dwPhysAddrLen != 6) continue;
                var ip = new IPAddress(row.dwAddr);
                // Only the first six of the eight marshalled address bytes are kept, matching the
                // length check above.
                res.Add((ip, row.bPhysAddr[..6]));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
        return res;
    }
}
