using System.Diagnostics;
using Belvirex.Foundation;

namespace Belvirex.Components.Services;

/// <summary>
/// Downloads an installer into the temp folder and starts it, for the client upgrade and the
/// environment installs.
/// </summary>
internal static class Installer
{
    private static readonly HttpClient httpClient = new();

    /// <summary>
    /// Reports the percentage each time it grows, ending at 100 also when the server sends no length.
    /// </summary>
    public static async Task<string> DownloadAsync(string url, Action<int> onProgress)
    {
        var mirroredUrl = BelvirexMirror.ApplyMirror(url);
        using var response = await httpClient.GetAsync(mirroredUrl, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"下载失败 ({(int)response.StatusCode} {response.ReasonPhrase}): {mirroredUrl}");
        var fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(mirroredUrl).AbsolutePath));
        var filePath = Path.Combine(BelvirexPath.TempFolderPath, string.IsNullOrEmpty(fileName) ? "installer.exe" : fileName);
        var length = response.Content.Headers.ContentLength;
        var percent = -1;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(filePath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                var newPercent = length > 0 ? (int)(received * 100 / length.Value) : 0;
                if (newPercent > percent)
                    onProgress(percent = newPercent);
            }
        }
        if (percent < 100)
            onProgress(100);
        BelvirexLog.LogInfo($"已下载 {mirroredUrl} 到 {filePath}");
        return filePath;
    }

    public static Process Start(string filePath, string arguments)
    {
        // Outside Windows a downloaded file lacks the execute bit (the stand-in installers are scripts).
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
        BelvirexLog.LogInfo($"启动安装程序 {filePath} {arguments}");
        return Process.Start(new ProcessStartInfo(filePath, arguments) { UseShellExecute = false })
            ?? throw new InvalidOperationException($"无法启动 {filePath}");
    }
}
