using System.Net;
using System.Text.Json;
using NetFinder.Core.Net;

namespace NetFinder.Core.Vendor;

/// <summary>
/// brands.json as read: brand names for MAC vendors, the brands' factory addresses, and the scan
/// settings. A missing file is written with the defaults; an unreadable one is left alone.
/// </summary>
public sealed class BrandCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Factory address → the brands that use it, in file order.</summary>
    private readonly Dictionary<IPAddress, List<string>> _byDefaultIp = new();

    /// <summary>The file's contents (the defaults when it could not be read).</summary>
    public BrandsFile File { get; }

    /// <summary>Every brand's default IPs.</summary>
    public IReadOnlyCollection<IPAddress> ProbeIps => _byDefaultIp.Keys;

    /// <summary>The path read, or "built-in defaults".</summary>
    public string LoadedFrom { get; }

    private BrandCatalog(BrandsFile file, string loadedFrom)
    {
        File = file;
        LoadedFrom = loadedFrom;
        foreach (BrandEntry brand in file.Brands)
            foreach (string text in brand.DefaultIps)
                if (IPAddress.TryParse(text, out IPAddress? ip))
                {
                    List<string> names = _byDefaultIp.TryGetValue(ip, out var list) ? list : _byDefaultIp[ip] = [];
                    if (!names.Contains(brand.Name)) names.Add(brand.Name);
                }
    }

    /// <summary>Reads brands.json at <paramref name="path"/>, first writing it with the defaults
    /// when it does not exist.</summary>
    public static BrandCatalog LoadOrCreate(string path, Action<string> log)
    {
        if (!System.IO.File.Exists(path))
        {
            var defaults = new BrandsFile();
            try
            {
                System.IO.File.WriteAllText(path, JsonSerializer.Serialize(defaults, Json));
                log($"Wrote {path} with the default brands.");
                return new BrandCatalog(defaults, path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"Could not write {path}: {ex.Message}");
                return new BrandCatalog(defaults, "built-in defaults");
            }
        }
        try
        {
            BrandsFile file = JsonSerializer.Deserialize<BrandsFile>(System.IO.File.ReadAllText(path), Json)
                              ?? throw new JsonException("the file holds null");
            return new BrandCatalog(file, path);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The user's file is kept as it is, so their edits can be fixed rather than lost.
            log($"Could not read {path} ({ex.Message}); using the built-in defaults until it is fixed.");
            return new BrandCatalog(new BrandsFile(), "built-in defaults");
        }
    }

    /// <summary>The brand entry with this name (any case), or null.</summary>
    public BrandEntry? Find(string? brand) =>
        brand is null ? null : File.Brands.FirstOrDefault(b => string.Equals(b.Name, brand, StringComparison.OrdinalIgnoreCase));

    /// <summary>The brand whose IEEE organisation names match the MAC's vendor; null for an
    /// unknown vendor or a locally administered MAC.</summary>
    public string? BrandFor(byte[] mac, string? vendor)
    {
        if (vendor is null || MacUtil.IsLocallyAdministered(mac)) return null;
        return File.Brands.FirstOrDefault(b =>
            b.Organizations.Any(o => o.Length > 0 && vendor.Contains(o, StringComparison.OrdinalIgnoreCase)))?.Name;
    }

    /// <summary>The brands whose factory address is <paramref name="ip"/>.</summary>
    public IReadOnlyList<string> BrandsWithDefaultIp(IPAddress ip) =>
        _byDefaultIp.TryGetValue(ip, out var names) ? names : [];
}
