/*
 * Keeps user settings as indented JSON in settings.json, along with the static-IP presets stored
 * inside them. Load falls back to defaults when the file is missing or unreadable, or deserializes
 * to null. It supplies example presets when none are stored. Save ignores write errors, so a
 * failed save drops changes silently.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NetFinder.App;

public sealed class AppSettings
{
    public string? WinBoxPath { get; set; }
    public string? LastAdapterId { get; set; }
    public string Theme { get; set; } = "system";
    // saveable static-IP configurations; seeded with examples on first run
    public List<IpPreset>? IpPresets { get; set; }

    public static AppSettings Load()
    {
        AppSettings s;
        try
        {
            s = File.Exists(AppPaths.SettingsFile)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new()
                : new AppSettings();
        }
        catch { s = new AppSettings(); }
        // An empty list saved in the file is kept. Only a missing or null IpPresets gets the
        // examples.
        s.IpPresets ??= IpPreset.Examples();
        return s;
    }

    public void Save()
    {
        try { File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}

// A saveable static-IP configuration.
public sealed class IpPreset
{
    public bool Dhcp { get; set; }
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Mask { get; set; } = "255.255.255.0";
    public string Gateway { get; set; } = "";
    public string Dns { get; set; } = "";
    public string ExtraIps { get; set; } = "";
    /// <summary>
    /// Returning Name makes a preset show by its name wherever it is converted to text.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Each call builds new instances, so editing one result never changes another.
    /// </summary>
    public static List<IpPreset> Examples() => new()
    {
        new() { Name = "Home (DHCP)", Dhcp = true },
        new() { Name = "Common router ranges", Ip = "192.168.0.250", Mask = "255.255.255.0",
                ExtraIps = "192.168.1.250/24, 192.168.88.250/24, 192.168.8.250/24, 192.168.10.250/24" },
    };
}
