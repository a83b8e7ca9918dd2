using System.Reflection;
using Belvirex.PluginContext;
using Belvirex.PluginMarket;

namespace Belvirex.Framework;

/// <summary>
/// Joins the plug-in market with the plug-ins on this machine.
/// </summary>
public class PluginSystem(Belvirex.PluginContext.PluginContext pluginContext)
{
    private IReadOnlyDictionary<string, PluginPackage> onlinePlugins = new Dictionary<string, PluginPackage>();

    public event Action? PluginSynced;

    public Belvirex.PluginMarket.PluginMarket PluginMarket { get; } = new();

    public string ClientVersion { get; } =
        typeof(PluginSystem).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public Task SyncOnlinePluginPackages() => throw new NotImplementedException("[market]");

    public async Task SyncLocalPluginEnvironment()
    {
        await Task.Run(pluginContext.SyncPluginEnvironment);
        PluginSynced?.Invoke();
    }

    public IReadOnlyDictionary<string, PluginPackage> GetAllOnlinePlugins() => onlinePlugins;

    public IReadOnlyDictionary<string, PluginManifest> GetAllLocalPlugins() => pluginContext.AllPluginManifests;

    public bool IsInstalled(string pluginId) => GetAllLocalPlugins().ContainsKey(pluginId);

    public string? GetInstalledVersion(string pluginId) => GetAllLocalPlugins().GetValueOrDefault(pluginId)?.Version;

    public bool IsClientCompatible(string pluginVersion) =>
        DependencyResolver.GetMajorVersion(pluginVersion) == DependencyResolver.GetMajorVersion(ClientVersion);

    /// <summary>
    /// The newest release this client can run, or null when there is none.
    /// </summary>
    public string? GetLatestVersion(PluginPackage package) =>
        (package.Releases?.Keys ?? Enumerable.Empty<string>())
            .Where(IsClientCompatible)
            .OrderByDescending(v => v, Comparer<string>.Create(DependencyResolver.CompareVersions))
            .FirstOrDefault();

    public bool HasUpdate(PluginPackage package) =>
        GetInstalledVersion(package.Id) is { } installed
        && GetLatestVersion(package) is { } latest
        && DependencyResolver.CompareVersions(latest, installed) > 0;

    /// <summary>
    /// Installed plug-ins that this client cannot run and that have a release it can.
    /// </summary>
    public List<PluginPackage> GetForceUpgradedPlugins() =>
        onlinePlugins.Values
            .Where(p => GetInstalledVersion(p.Id) is { } installed && !IsClientCompatible(installed) && GetLatestVersion(p) != null)
            .ToList();

    public Task InstallPlugins(IEnumerable<KeyValuePair<PluginPackage, string>> packageVersions) => throw new NotImplementedException("[market]");

    public Task UninstallPlugins(IEnumerable<PluginPackage> packages) => throw new NotImplementedException("[market]");
}
