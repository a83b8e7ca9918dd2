using Belvirex.Foundation;
using Newtonsoft.Json;

namespace Belvirex.PluginMarket;

/// <summary>
/// The online plug-in index and the cache of downloaded release zips.
/// </summary>
public class PluginMarket(string? indexUrl)
{
    private static readonly HttpClient httpClient = new();

    public string PluginPackagesCacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(BelvirexPath.RuntimeFolderPath, "PluginPackages")).FullName;

    /// <summary>
    /// Downloads the index: a JSON list of packages, keyed here by id.
    /// </summary>
    public async Task<Dictionary<string, PluginPackage>> FetchPluginPackages()
    {
        if (string.IsNullOrEmpty(indexUrl))
            throw new InvalidOperationException("未设置插件市场地址 (Belvirex:PluginMarketUrl)");
        var json = await httpClient.GetStringAsync(BelvirexMirror.ApplyMirror(indexUrl));
        return (JsonConvert.DeserializeObject<List<PluginPackage>>(json) ?? []).ToDictionary(package => package.Id);
    }

    /// <summary>
    /// The path of the release's zip in the cache, downloaded first when it is not there yet. A
    /// release never changes under its version, so a cached zip is used again (e.g. for a rollback).
    /// </summary>
    public async Task<string> DownloadRelease(PluginPackage package, string version)
    {
        var url = package.Releases?.GetValueOrDefault(version)?.File;
        if (string.IsNullOrEmpty(url))
            throw new InvalidOperationException($"插件 {package.Id} 没有可下载的版本 {version}");
        var path = Path.Combine(PluginPackagesCacheDirectory, $"{package.Id}-{version}.zip");
        if (File.Exists(path))
            return path;

        // Written under another name first, so a broken download never looks like a cached zip.
        var partialPath = path + ".part";
        using (var response = await httpClient.GetAsync(BelvirexMirror.ApplyMirror(url), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(partialPath);
            await response.Content.CopyToAsync(file);
        }
        File.Move(partialPath, path, true);
        return path;
    }
}
