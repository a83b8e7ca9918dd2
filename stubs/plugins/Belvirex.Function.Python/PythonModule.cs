// Stand-in data: a small plug-in standing in for a published Belvirex plug-in.
using Belvirex.Framework;

namespace Belvirex.Function.Python;

/// <summary>
/// Its manifest declares the Python environment, which the program makes and installs the package into.
/// </summary>
[Module(Name = "Python 执行器", Description = "在插件的 Python 环境中运行代码。")]
public class PythonModule;
