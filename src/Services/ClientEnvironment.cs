using Belvirex.Foundation;

namespace Belvirex.Components.Services;

/// <summary>
/// Whether the programs that plug-ins need are installed, found by asking the system.
/// </summary>
public static class ClientEnvironment
{
    public static bool IsVCRedistReady { get; private set; }
    public static bool IsPythonReady { get; private set; }
    public static bool IsDotNetSdkReady { get; private set; }
    public static bool IsCudaReady { get; private set; }

    public static void SyncEnvironment()
    {
        IsPythonReady = Answers("python", "--version", output => output.Contains("Python 3.12"));
        IsDotNetSdkReady = Answers("dotnet", "--list-sdks", output => output.Split('\n').Any(line => line.StartsWith("10.")));
        IsCudaReady = Answers("nvidia-smi", "", _ => true);
        IsVCRedistReady = Answers("reg", @"query HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64 /v Installed", output => output.Contains("0x1"));
        BelvirexLog.LogInfo($"环境检测: VC++ {IsVCRedistReady}, Python {IsPythonReady}, .NET SDK {IsDotNetSdkReady}, CUDA {IsCudaReady}");
    }

    /// <summary>
    /// The settings holding the installer URLs (Belvirex:…InstallerUrl); Program sets it at start.
    /// </summary>
    public static IConfiguration? Configuration { get; set; }

    public static Task InstallVCppRedistAsync(IProgress<string> progress) =>
        InstallAsync("VC++ 运行库", "VCRedistInstallerUrl", "/install /quiet /norestart", progress);

    public static Task InstallPythonAsync(IProgress<string> progress) =>
        InstallAsync("Python 3.12", "PythonInstallerUrl", "/quiet InstallAllUsers=0 PrependPath=1 Include_test=0", progress);

    public static Task InstallDotNetSdkAsync(IProgress<string> progress) =>
        InstallAsync(".NET SDK 10", "DotNetSdkInstallerUrl", "/install /quiet /norestart", progress);

    public static Task InstallCuda(IProgress<string> progress) =>
        InstallAsync("CUDA", "CudaInstallerUrl", "-s", progress);

    /// <summary>
    /// Runs the vendor's installer silently and waits for it; a non-zero exit code is a failure.
    /// The flags are refreshed afterwards, as the CUDA button does not refresh them itself.
    /// </summary>
    private static async Task InstallAsync(string name, string urlKey, string arguments, IProgress<string> progress)
    {
        var url = Configuration?["Belvirex:" + urlKey] ?? throw new InvalidOperationException($"未配置 Belvirex:{urlKey}");
        progress.Report($"正在下载 {name}");
        var installerPath = await Installer.DownloadAsync(url, percent => progress.Report($"正在下载 {name} {percent}%"));
        progress.Report($"正在安装 {name}");
        using var process = Installer.Start(installerPath, arguments);
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{name} 安装失败，安装程序退出码 {process.ExitCode}");
        SyncEnvironment();
        progress.Report($"{name} 安装完成");
    }

    private static bool Answers(string fileName, string arguments, Func<string, bool> check)
    {
        try
        {
            return check(BelvirexUtility.Command(fileName, arguments).StandardOutput);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
