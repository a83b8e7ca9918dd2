// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using Belvirex.Foundation;
using Belvirex.Framework;

namespace Belvirex.Function.Python;

/// <summary>
/// Runs Python in the environment its manifest declares; the program installs the package there.
/// </summary>
[Module(Name = "Python 执行器", Description = "在插件的 Python 环境中运行代码。")]
public class PythonModule
{
    public string Echo(string text) =>
        BelvirexUtility.Command(Belvirex.PluginContext.PluginContext.GetPythonExecutablePath("belvirex-python"), $"-m belvirex_echo \"{text}\"").StandardOutput.Trim();
}
