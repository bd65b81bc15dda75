namespace NetFinder.Core.Vendor;

/// <summary>One brand in brands.json: its factory addresses and the IEEE organisation names its
/// hardware ships under.</summary>
public sealed class BrandEntry
{
    public string Name { get; set; } = "";

    /// <summary>Factory (default) IPv4 addresses, probed by every active scan.</summary>
    public List<string> DefaultIps { get; set; } = [];

    /// <summary>The web interface's address; one that starts with https is opened over https.</summary>
    public string WebUrl { get; set; } = "";

    /// <summary>False while the default addresses are not confirmed on real hardware.</summary>
    public bool Verified { get; set; }

    public string? Note { get; set; }

    /// <summary>IEEE organisation names (or parts of them) that mark a MAC vendor as this brand.</summary>
    public List<string> Organizations { get; set; } = [];
}
