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
        IsVCRedistReady = OperatingSystem.IsWindows()
            && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed", 0) is 1;
        BelvirexLog.LogInfo($"环境检测: VC++ {IsVCRedistReady}, Python {IsPythonReady}, .NET SDK {IsDotNetSdkReady}, CUDA {IsCudaReady}");
    }

    public static Task InstallVCppRedistAsync(IProgress<string> progress) => throw new NotImplementedException("[hosts]");

    public static Task InstallPythonAsync(IProgress<string> progress) => throw new NotImplementedException("[hosts]");

    public static Task InstallDotNetSdkAsync(IProgress<string> progress) => throw new NotImplementedException("[hosts]");

    public static Task InstallCuda(IProgress<string> progress) => throw new NotImplementedException("[hosts]");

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
