using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery.Parsers;

namespace NetFinder.Core.Discovery.Plugins;

/// <summary>
/// Reads LLDP and CDP advertisements. Names networking gear by what it reports about itself.
/// </summary>
public sealed class LldpCdpPlugin : IDiscoveryPlugin
{
    public string Name => "LLDP/CDP";

    public Task RunActiveAsync(ScanContext ctx, CancellationToken ct)
        => Task.CompletedTask;

    public void OnPacket(PacketContext p, ScanContext ctx)
    {
        NeighborInfo? info = null;
        // 0x88CC is the LLDP EtherType.
        if (p.EtherTypeOrLength == 0x88CC)
            info = LinkLayerDiscoveryParser.ParseLldp(p.Data);
        else if (p.EtherTypeOrLength <= 1500 &&
                 p.DestinationMac.AsSpan().SequenceEqual(LinkLayerDiscoveryParser.CdpMulticast))
            info = LinkLayerDiscoveryParser.ParseCdp(p.Data);

        if (info is null) return;

        // "Model" is the platform string, else the shortened description.
        var model = info.Platform ?? Shorten(info.Description);
        ctx.Report(new DeviceObservation
        {
            Mac = p.SourceMac,
            Source = info.Protocol,
            IPv4 = info.ManagementIPv4,
            Name = info.SystemName,
            Model = model,
            Firmware = info.Protocol == "CDP" ? Shorten(info.Description) : null,
            Detail = info.PortId is null ? null : $"{info.Protocol} port: {info.PortId}",
        });

        // If the chassis is a MAC address, attribute it there too.
        if (info.ChassisMac is not null && !info.ChassisMac.AsSpan().SequenceEqual(p.SourceMac))
        {
            ctx.Report(new DeviceObservation
            {
                Mac = info.ChassisMac,
                Source = info.Protocol,
                Name = info.SystemName,
                Model = model,
            });
        }
    }

    // CDP descriptions are paragraphs; trim them to something a one-line card can show.
    private static string? Shorten(string? s) => s is null ? null : (s.Length > 80 ? s[..80] + "..." : s);
}
