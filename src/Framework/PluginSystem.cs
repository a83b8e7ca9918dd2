using System.IO.Compression;
using System.Reflection;
using Belvirex.Foundation;
using Belvirex.PluginContext;
using Belvirex.PluginMarket;
using Microsoft.Extensions.Configuration;

namespace Belvirex.Framework;

/// <summary>
/// Joins the plug-in market with the plug-ins on this machine.
/// </summary>
public class PluginSystem(Belvirex.PluginContext.PluginContext pluginContext, IConfiguration configuration)
{
    private IReadOnlyDictionary<string, PluginPackage> onlinePlugins = new Dictionary<string, PluginPackage>();

    public event Action? PluginSynced;

    public Belvirex.PluginMarket.PluginMarket PluginMarket { get; } = new(configuration["Belvirex:PluginMarketUrl"]);

    public string ClientVersion { get; } =
        typeof(PluginSystem).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public async Task SyncOnlinePluginPackages()
    {
        onlinePlugins = await PluginMarket.FetchPluginPackages();
        PluginSynced?.Invoke();
    }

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

    /// <summary>
    /// An installed version this client cannot run counts as outdated by any compatible release, so
    /// the forced upgrades are among the updates too.
    /// </summary>
    public bool HasUpdate(PluginPackage package) =>
        GetInstalledVersion(package.Id) is { } installed
        && GetLatestVersion(package) is { } latest
        && (!IsClientCompatible(installed) || DependencyResolver.CompareVersions(latest, installed) > 0);

    /// <summary>
    /// Installed plug-ins that this client cannot run and that have a release it can.
    /// </summary>
    public List<PluginPackage> GetForceUpgradedPlugins() =>
        onlinePlugins.Values
            .Where(p => GetInstalledVersion(p.Id) is { } installed && !IsClientCompatible(installed) && GetLatestVersion(p) != null)
            .ToList();

    /// <summary>
    /// Installs exactly the given versions as one batch: every zip is downloaded first, then each
    /// replaces its plug-in's folder and the environment is synced. On any failure the old folders
    /// come back and the environment is synced again before the error is rethrown.
    /// </summary>
    public async Task InstallPlugins(IEnumerable<KeyValuePair<PluginPackage, string>> packageVersions)
    {
        var zips = new List<(string Id, string Zip)>();
        foreach (var (package, version) in packageVersions)
            zips.Add((package.Id, await PluginMarket.DownloadRelease(package, version)));

        var backupDirectory = Path.Combine(BelvirexPath.TempFolderPath, "PluginBackup-" + Guid.NewGuid().ToString("N"));
        var replaced = new List<string>();
        try
        {
            foreach (var (id, zip) in zips)
            {
                var folder = pluginContext.GetPluginDirectoryPath(id);
                if (Directory.Exists(folder))
                {
                    Directory.CreateDirectory(backupDirectory);
                    Directory.Move(folder, Path.Combine(backupDirectory, id));
                }
                replaced.Add(id);
                try
                {
                    ZipFile.ExtractToDirectory(zip, folder);
                }
                catch
                {
                    // A zip that cannot be unpacked is downloaded again next time.
                    File.Delete(zip);
                    throw;
                }
            }
            var report = await Task.Run(pluginContext.SyncPluginEnvironment);
            if (replaced.FirstOrDefault(report.Failed.ContainsKey) is { } failedId)
                throw new InvalidOperationException($"插件 {failedId} 加载失败", report.Failed[failedId]);
        }
        catch
        {
            foreach (var id in replaced)
            {
                var folder = pluginContext.GetPluginDirectoryPath(id);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                var backup = Path.Combine(backupDirectory, id);
                if (Directory.Exists(backup))
                    Directory.Move(backup, folder);
            }
            try
            {
                await Task.Run(pluginContext.SyncPluginEnvironment);
            }
            catch (Exception exception)
            {
                // The install's own error is the one the caller needs to see.
                BelvirexLog.LogError(exception);
            }
            throw;
        }
        finally
        {
            if (Directory.Exists(backupDirectory))
                Directory.Delete(backupDirectory, true);
            PluginSynced?.Invoke();
        }
    }

    /// <summary>
    /// Deletes the plug-ins' folders; the sync then unloads the plug-ins whose folder is gone.
    /// </summary>
    public async Task UninstallPlugins(IEnumerable<PluginPackage> packages)
    {
        foreach (var package in packages)
        {
            var folder = pluginContext.GetPluginDirectoryPath(package.Id);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        await SyncLocalPluginEnvironment();
    }
}
