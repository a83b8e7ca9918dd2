using System.Runtime.Loader;
using Belvirex.Foundation;
using Newtonsoft.Json;

namespace Belvirex.PluginContext;

/// <summary>
/// The plug-ins installed on this machine: one folder per plug-in id under PluginRootDirectory, each
/// with its manifest.json and C# project, built and loaded into a collectible load context of its own.
/// </summary>
public class PluginContext
{
    private const string ManifestFileName = "manifest.json";

    private readonly Dictionary<string, AssemblyLoadContext> loadContexts = [];

    public event Action<PluginSyncReport>? PluginEnvironmentSynced;

    public string PluginRootDirectory { get; } = Directory.CreateDirectory(Path.Combine(BelvirexPath.RuntimeFolderPath, "Plugins")).FullName;

    public IReadOnlyDictionary<string, PluginManifest> AllPluginManifests =>
        Directory.EnumerateDirectories(PluginRootDirectory)
            .Select(folder => Path.Combine(folder, ManifestFileName))
            .Where(File.Exists)
            .Select(path => JsonConvert.DeserializeObject<PluginManifest>(File.ReadAllText(path))!)
            .ToDictionary(manifest => manifest.Id);

    public IReadOnlyDictionary<string, AssemblyLoadContext> CurrentPluginLoadContexts
    {
        get
        {
            lock (loadContexts)
                return new Dictionary<string, AssemblyLoadContext>(loadContexts);
        }
    }

    public string GetPluginDirectoryPath(string pluginId) => Path.Combine(PluginRootDirectory, pluginId);

    /// <summary>
    /// The id of the plug-in whose context loaded the type, or null for the program's own types.
    /// </summary>
    public string? GetTypeAttachedPlugin(Type type)
    {
        var context = AssemblyLoadContext.GetLoadContext(type.Assembly);
        return CurrentPluginLoadContexts.FirstOrDefault(pair => pair.Value == context).Key;
    }

    public PluginSyncReport SyncPluginEnvironment()
    {
        if (AllPluginManifests.Count > 0)
            throw new NotImplementedException("[plug-ins]");
        var report = new PluginSyncReport([], [], []);
        PluginEnvironmentSynced?.Invoke(report);
        return report;
    }

    public void ClearAllPluginDll() => throw new NotImplementedException("[plug-ins]");

    public void ReloadPluginDll(string pluginId, bool force) => throw new NotImplementedException("[plug-ins]");
}
