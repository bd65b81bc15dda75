using System.Text;

namespace NetFinder.Core.Vendor;

/// <summary>
/// MAC vendor names from the IEEE registry's CSV lists: MA-L (24-bit), MA-M (28-bit) and MA-S
/// (36-bit) assignments. Uses the lists a download left in the data folder, else the small
/// built-in list of common router brands.
/// </summary>
public sealed class OuiDatabase
{
    /// <summary>Where the IEEE publishes the lists. Settable so a test can serve them locally.</summary>
    public static string BaseUrl { get; set; } = "https://standards-oui.ieee.org";

    /// <summary>The server's path and the local file name of each list.</summary>
    private static readonly (string Path, string File)[] Lists =
        [("oui/oui.csv", "oui.csv"), ("oui28/mam.csv", "mam.csv"), ("oui36/oui36.csv", "oui36.csv")];

    private const string Header = "Registry,Assignment,Organization Name,Organization Address";
    private const string BuiltInResource = "NetFinder.Core.Vendor.oui-builtin.csv";

    /// <summary>Upper-case hex assignment (6, 7 or 9 digits) → organisation name.</summary>
    private readonly Dictionary<string, string> _byPrefix = new();

    /// <summary>Number of assignments known.</summary>
    public int Count => _byPrefix.Count;

    /// <summary>Where the data came from: "built-in list" or "downloaded yyyy-MM-dd".</summary>
    public string SourceDescription { get; private set; } = "built-in list";

    private OuiDatabase() { }

    /// <summary>Reads the downloaded lists in <paramref name="dir"/>, or the built-in list when
    /// they are not all there.</summary>
    public static OuiDatabase Load(string dir)
    {
        var db = new OuiDatabase();
        var files = Lists.Select(l => Path.Combine(dir, l.File)).ToList();
        if (files.All(File.Exists))
        {
            foreach (string file in files)
                db.Read(new StreamReader(file, Encoding.UTF8));
            db.SourceDescription = $"downloaded {File.GetLastWriteTime(files[0]):yyyy-MM-dd}";
            return db;
        }
        using Stream resource = typeof(OuiDatabase).Assembly.GetManifestResourceStream(BuiltInResource)!;
        db.Read(new StreamReader(resource, Encoding.UTF8));
        return db;
    }

    /// <summary>The vendor of <paramref name="mac"/>, from the longest matching assignment; null
    /// when none matches.</summary>
    public string? Lookup(byte[] mac)
    {
        if (mac.Length < 6) return null;
        string hex = Convert.ToHexString(mac);
        // MA-S, then MA-M, then MA-L: a small block carved out of a larger one names its real owner.
        foreach (int digits in new[] { 9, 7, 6 })
            if (_byPrefix.TryGetValue(hex[..digits], out string? vendor))
                return vendor;
        return null;
    }

    /// <summary>Downloads the three lists into <paramref name="dir"/>. The old copy is replaced
    /// only when all three arrived, so a failed update leaves it in use.</summary>
    public static async Task DownloadUpdateAsync(string dir, IProgress<string> progress)
    {
        Directory.CreateDirectory(dir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NetworkDeviceFinder");
        var fetched = new List<(string Temp, string Target)>();
        try
        {
            for (int i = 0; i < Lists.Length; i++)
            {
                progress.Report($"Downloading {Lists[i].File} ({i + 1}/{Lists.Length})...");
                string text = await http.GetStringAsync($"{BaseUrl.TrimEnd('/')}/{Lists[i].Path}");
                // A page that is not the list (an error or a block page) must not replace it.
                if (!text.StartsWith(Header))
                    throw new InvalidDataException($"{Lists[i].File} is not an IEEE registry list.");
                string temp = Path.Combine(dir, Lists[i].File + ".new");
                await File.WriteAllTextAsync(temp, text);
                fetched.Add((temp, Path.Combine(dir, Lists[i].File)));
            }
            foreach (var (temp, target) in fetched)
                File.Move(temp, target, overwrite: true);
            progress.Report("Vendor lists downloaded.");
        }
        finally
        {
            foreach (var (temp, _) in fetched)
                File.Delete(temp);
        }
    }

    private void Read(TextReader reader)
    {
        using (reader)
        {
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                List<string> f = SplitCsv(line);
                if (f.Count < 3 || f[0] is not ("MA-L" or "MA-M" or "MA-S")) continue;
                string prefix = f[1].Trim().ToUpperInvariant();
                if (prefix.Length is 6 or 7 or 9 && prefix.All(Uri.IsHexDigit))
                    _byPrefix[prefix] = f[2].Trim();
            }
        }
    }

    /// <summary>One CSV line: quoted fields may hold commas, and "" inside quotes is a quote.</summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') sb.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') sb.Append(line[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        fields.Add(sb.ToString());
        return fields;
    }
}
