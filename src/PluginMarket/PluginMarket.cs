using Belvirex.Foundation;

namespace Belvirex.PluginMarket;

/// <summary>
/// The online plug-in index and the cache of downloaded release zips.
/// </summary>
public class PluginMarket
{
    public string PluginPackagesCacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(BelvirexPath.RuntimeFolderPath, "PluginPackages")).FullName;
}
