using NetFinder.Core.Capture;

namespace NetFinder.Core.Vendor;

/// <summary>The contents of brands.json (camelCase JSON): the brands and the scan settings. The
/// initial values are the defaults, written to a new file and used for settings a file leaves out.</summary>
public sealed class BrandsFile
{
    public List<BrandEntry> Brands { get; set; } =
    [
        new() { Name = "MikroTik", DefaultIps = ["192.168.88.1"], WebUrl = "http://192.168.88.1/", Verified = true,
                Note = "Login admin, empty password or the one on the sticker. WinBox also connects by MAC.",
                Organizations = ["Routerboard.com"] },
        new() { Name = "Ubiquiti", DefaultIps = ["192.168.1.20"], WebUrl = "https://192.168.1.20/", Verified = true,
                Note = "airMAX and older UniFi devices; older firmware logs in as ubnt / ubnt.",
                Organizations = ["Ubiquiti Networks Inc."] },
        new() { Name = "TP-Link", DefaultIps = ["192.168.0.1", "192.168.1.1"], WebUrl = "http://192.168.0.1/", Verified = true,
                Organizations = ["TP-LINK TECHNOLOGIES CO.,LTD.", "TP-Link Corporation Limited"] },
        new() { Name = "Netgear", DefaultIps = ["192.168.1.1", "192.168.0.1"], WebUrl = "http://192.168.1.1/",
                Organizations = ["NETGEAR"] },
        new() { Name = "D-Link", DefaultIps = ["192.168.0.1"], WebUrl = "http://192.168.0.1/", Verified = true,
                Organizations = ["D-Link International", "D-Link Corporation", "D-LINK SYSTEMS, INC."] },
        new() { Name = "ASUS", DefaultIps = ["192.168.1.1"], WebUrl = "http://192.168.1.1/",
                Organizations = ["ASUSTek COMPUTER INC."] },
        new() { Name = "Tenda", DefaultIps = ["192.168.0.1"], WebUrl = "http://192.168.0.1/",
                Organizations = ["Tenda Technology Co., Ltd.", "Tenda Technology Co.,Ltd.Dongguan branch"] },
        new() { Name = "Zyxel", DefaultIps = ["192.168.1.1"], WebUrl = "https://192.168.1.1/",
                Organizations = ["Zyxel Communications Corporation"] },
        new() { Name = "Cambium", DefaultIps = ["192.168.0.1"], WebUrl = "https://192.168.0.1/",
                Organizations = ["Cambium Networks Limited"] },
        new() { Name = "Linksys", DefaultIps = ["192.168.1.1"], WebUrl = "http://192.168.1.1/",
                Organizations = ["Cisco-Linksys, LLC"] },
    ];

    /// <summary>Host octets tried, in order, for spare addresses on a device's range.</summary>
    public List<int> TempIpHostOctets { get; set; } = [250, 251, 252, 253, 249, 247];

    /// <summary>Host octet preferred as the sender of ARP probes on a foreign range.</summary>
    public int ProbeSenderHostOctet { get; set; } = 248;

    public List<int> PortCheckPorts { get; set; } = [21, 22, 23, 53, 80, 443, 8080, 8291, 8443, 8728];

    /// <summary>Send ceilings (frames/s), broadcast and unicast, wired and Wi-Fi.</summary>
    public int MaxPacketsPerSecond { get; set; } = CaptureSession.DefaultWiredRate;
    public int MaxPacketsPerSecondWifi { get; set; } = CaptureSession.DefaultWirelessRate;
    public int MaxUnicastPerSecond { get; set; } = CaptureSession.DefaultWiredUnicastRate;
    public int MaxUnicastPerSecondWifi { get; set; } = CaptureSession.DefaultWirelessUnicastRate;

    /// <summary>Host octets the router address probe asks in every 192.168.x and 10.0.x range.</summary>
    public List<int> RouterProbeHostOctets { get; set; } = [1, 2, 254];

    /// <summary>Ranges the router address probe sweeps in full when deep sweep is on.</summary>
    public List<string> DeepScanRanges { get; set; } = ["192.168.88.0/24", "192.168.1.0/24", "192.168.0.0/24", "10.0.0.0/24"];

    /// <summary>Ranges the range hunt always sweeps, e.g. "172.29.0.0/22".</summary>
    public List<string> ExtraScanRanges { get; set; } = [];
}
