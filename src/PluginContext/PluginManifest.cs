namespace Belvirex.PluginContext;

/// <summary>
/// manifest.json of a plug-in folder. Dependencies map a plug-in id to its version; Environments map a
/// Python environment name to its requirements, each a package and the text that follows it (e.g.
/// "numpy" and "==1.26").
/// </summary>
public class PluginManifest
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public Dictionary<string, string>? Dependencies { get; set; }
    public Dictionary<string, Dictionary<string, string>>? Environments { get; set; }
}
