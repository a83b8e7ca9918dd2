namespace Belvirex.PluginMarket;

/// <summary>
/// A plug-in as the market index lists it; Releases map a version to its release.
/// </summary>
public class PluginPackage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Author { get; set; } = "";
    public string? Source { get; set; }
    public List<string>? Tags { get; set; }
    public Dictionary<string, PluginRelease>? Releases { get; set; }
}

public class PluginRelease
{
    public DateTime Date { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// The download address of the release's zip.
    /// </summary>
    public string? File { get; set; }
}
