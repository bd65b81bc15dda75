using System.Net;
using NetFinder.Core.Capture;
using NetFinder.Core.Devices;
using NetFinder.Core.Discovery;
using NetFinder.Core.Net;
using NetFinder.Core.Reach;
using NetFinder.Core.Vendor;

// The app's part for the Core, on the console:
//   ScanExample                                         lists the adapters
//   ScanExample scan <adapter> [seconds] [--passive] [--deep]
//   ScanExample reach <adapter> <device-ip> <spare-ip>  relays ports 80, 443 and 8080 until Enter

void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss}  {message}");

// With no arguments the program only lists adapters, by the pcap name the other commands accept.
if (args.Length == 0)
{
    foreach (AdapterInfo a in AdapterService.GetAdapters())
        Console.WriteLine($"{a.PcapName,-40} {a.DisplayName}  {a.MacText}");
    return 0;
}

// The adapter may be given by pcap name, by id, or by friendly name; only the friendly name
// ignores case. With fewer than two arguments no adapter is looked up, so the usage check below
// fails.
AdapterInfo? adapter = args.Length < 2 ? null : AdapterService.GetAdapters().FirstOrDefault(a =>
    args[1] == a.PcapName || args[1] == a.Id || string.Equals(args[1], a.FriendlyName, StringComparison.OrdinalIgnoreCase));
// "reach" needs both the device IP and the spare IP, so fewer than four arguments is a usage error
// (exit code 2).
if (adapter is null || args[0] is not ("scan" or "reach") || (args[0] == "reach" && args.Length < 4))
{
    Console.Error.WriteLine("usage: ScanExample [scan <adapter> [seconds] [--passive] [--deep] | reach <adapter> <device-ip> <spare-ip>]");
    return 2;
}

if (args[0] == "reach")
{
    using DeviceRelay relay = await DeviceRelay.StartAsync(adapter, IPAddress.Parse(args[2]), IPAddress.Parse(args[3]),
        [80, 443, 8080], Log);
    // Port 443 is printed as an https link and every other port as http.
    foreach (var (port, local) in relay.Ports)
        Console.WriteLine($"{relay.Device}:{port} -> {(port == 443 ? "https" : "http")}://127.0.0.1:{local}/");
    Console.WriteLine("Press Enter to close.");
    Console.ReadLine();
    return 0;
}

// The vendor lists and brands.json beside the program, as the app keeps them in its folders.
int seconds = args.Length > 2 && int.TryParse(args[2], out int s) ? s : 40;
// Both files are read from the program's own folder, not the working directory.
OuiDatabase oui = OuiDatabase.Load(Path.Combine(AppContext.BaseDirectory, "oui"));
BrandCatalog brands = BrandCatalog.LoadOrCreate(Path.Combine(AppContext.BaseDirectory, "brands.json"), Log);
Log($"Vendor database: {oui.Count:N0} prefixes ({oui.SourceDescription}). Brands from {brands.LoadedFrom}.");
var registry = new DeviceRegistry(() => oui, () => brands);
using (var engine = new ScanEngine(registry, () => brands, Log))
{
    engine.FirstRoundCompleted += () => Log($"First round of probes done: {registry.Count} device(s).");
    engine.Start(adapter, new ScanOptions { PassiveOnly = args.Contains("--passive"), DeepSweep = args.Contains("--deep") });
    // The scan runs for the given number of seconds, or 40 when the third argument is missing or
    // not an integer, and results are read only after Stop.
    await Task.Delay(TimeSpan.FromSeconds(seconds));
    engine.Stop();

    foreach (DeviceSnapshot d in registry.Snapshot().OrderBy(d => IPv4Util.SortKey(d.IPv4)))
    {
        Console.WriteLine();
        Console.WriteLine($"{(d.AllIPv4.Count > 0 ? string.Join(", ", d.AllIPv4) : "(no IPv4)")}  {d.Mac}");
        Console.WriteLine($"  vendor: {d.Vendor ?? "?"}   brand: {d.Brand ?? d.BrandHint ?? "?"}");
        if (d.Name is not null || d.Model is not null) Console.WriteLine($"  name: {d.Name}   model: {d.Model}");
        Console.WriteLine($"  found via: {string.Join(", ", d.Sources)}");
        foreach (string detail in d.Details) Console.WriteLine($"  {detail}");
    }
    Console.WriteLine();
    Console.WriteLine($"{registry.Count} device(s).");
    // Resolved issues are still listed, marked "(resolved)".
    foreach (var issue in engine.Health.Snapshot())
        Console.WriteLine($"Health: {issue.Title}{(issue.Active ? "" : " (resolved)")}. {issue.Detail}");
}
return 0;
