using System.Reflection;
using Belvirex.Foundation;
using Belvirex.PluginContext;
using ElectronNET.API;
using Newtonsoft.Json;

namespace Belvirex.Components.Services;

/// <summary>
/// The client's own upgrade: the update feed says the newest version and where its installer is.
/// </summary>
public class ClientUpgrade(IConfiguration configuration, IHostApplicationLifetime lifetime)
{
    private static readonly HttpClient httpClient = new();

    public string CurrentVersion { get; } =
        typeof(ClientUpgrade).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    /// <summary>
    /// Null while the client is up to date.
    /// </summary>
    public UpdateInfo? NewVersion { get; private set; }

    /// <summary>
    /// Reads the feed at Belvirex:UpdateUrl: {"version", "releaseNotes", "downloadUrl"}.
    /// </summary>
    public async Task FetchNewVersion()
    {
        var url = configuration["Belvirex:UpdateUrl"] ?? throw new InvalidOperationException("未配置 Belvirex:UpdateUrl");
        var latest = JsonConvert.DeserializeObject<UpdateInfo>(await httpClient.GetStringAsync(BelvirexMirror.ApplyMirror(url)));
        if (string.IsNullOrEmpty(latest?.Version) || string.IsNullOrEmpty(latest.DownloadUrl))
            throw new InvalidDataException($"更新信息缺少版本号或下载地址: {url}");
        NewVersion = DependencyResolver.CompareVersions(latest.Version, CurrentVersion) > 0 ? latest : null;
    }

    /// <summary>
    /// Downloads and starts the new version's installer, then ends the program so the installer can
    /// replace it.
    /// </summary>
    public async Task ApplyNewVersion(Action<int> onProgress)
    {
        var newVersion = NewVersion ?? throw new InvalidOperationException("当前已是最新版本");
        var installerPath = await Installer.DownloadAsync(newVersion.DownloadUrl, onProgress);
        Installer.Start(installerPath, "").Dispose();
        BelvirexLog.LogInfo($"正在升级到 v{newVersion.Version}，程序即将退出");
        if (HybridSupport.IsElectronActive)
            Electron.App.Exit(0);
        else
            lifetime.StopApplication();
    }
}
