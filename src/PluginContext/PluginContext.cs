using System.Reflection;
using System.Runtime.Loader;
using Belvirex.Foundation;
using Belvirex.Framework;
using Newtonsoft.Json;

namespace Belvirex.PluginContext;

/// <summary>
/// The plug-ins installed on this machine: one folder per plug-in id under PluginRootDirectory, each
/// with its manifest.json and C# project, built and loaded into a collectible load context of its own.
/// </summary>
public class PluginContext(ModuleSystem moduleSystem)
{
    private const string ManifestFileName = "manifest.json";
    private const string BuildFolderName = "bin";

    private readonly Dictionary<string, PluginLoadContext> loadContexts = [];
    private readonly object syncLock = new();

    public event Action<PluginSyncReport>? PluginEnvironmentSynced;

    public string PluginRootDirectory { get; } = Directory.CreateDirectory(Path.Combine(BelvirexPath.RuntimeFolderPath, "Plugins")).FullName;

    public IReadOnlyDictionary<string, PluginManifest> AllPluginManifests => ReadManifests([]);

    public IReadOnlyDictionary<string, AssemblyLoadContext> CurrentPluginLoadContexts
    {
        get
        {
            lock (loadContexts)
                return loadContexts.ToDictionary(pair => pair.Key, pair => (AssemblyLoadContext)pair.Value);
        }
    }

    public string GetPluginDirectoryPath(string pluginId) => Path.Combine(PluginRootDirectory, pluginId);

    /// <summary>
    /// The folder of the Python environment that plug-in manifests name; plug-ins run its interpreter.
    /// </summary>
    public static string GetPythonEnvironmentPath(string environmentName) =>
        Path.Combine(BelvirexPath.RuntimeFolderPath, "PythonEnvironments", environmentName);

    public static string GetPythonExecutablePath(string environmentName) => OperatingSystem.IsWindows()
        ? Path.Combine(GetPythonEnvironmentPath(environmentName), "Scripts", "python.exe")
        : Path.Combine(GetPythonEnvironmentPath(environmentName), "bin", "python");

    /// <summary>
    /// The id of the plug-in whose context loaded the type, or null for the program's own types.
    /// </summary>
    public string? GetTypeAttachedPlugin(Type type)
    {
        var context = AssemblyLoadContext.GetLoadContext(type.Assembly);
        return CurrentPluginLoadContexts.FirstOrDefault(pair => pair.Value == context).Key;
    }

    /// <summary>
    /// Unloads plug-ins whose folder is gone or whose manifest version changed, then prepares, builds
    /// and loads every plug-in not loaded yet, dependencies first. A plug-in that fails is reported and
    /// logged; the others still load.
    /// </summary>
    public PluginSyncReport SyncPluginEnvironment()
    {
        var report = new PluginSyncReport([], [], []);
        lock (syncLock)
        {
            var manifests = ReadManifests(report.Failed);
            foreach (var (id, context) in CurrentPluginLoadContexts)
            {
                if (manifests.GetValueOrDefault(id)?.Version != ((PluginLoadContext)context).Version && CurrentPluginLoadContexts.ContainsKey(id))
                    report.Unloaded.AddRange(UnloadWithDependents(id));
            }
            var order = DependencyResolver.GetLoadOrder(manifests, report.Failed);
            foreach (var id in order.Where(id => !CurrentPluginLoadContexts.ContainsKey(id)))
            {
                try
                {
                    var missing = manifests[id].Dependencies?.Keys.FirstOrDefault(dependency => !CurrentPluginLoadContexts.ContainsKey(dependency));
                    if (missing != null)
                        throw new InvalidOperationException($"插件 {id} 依赖的插件 {missing} 未能加载");
                    Load(manifests[id], false);
                    report.Loaded.Add(id);
                }
                catch (Exception exception)
                {
                    report.Failed[id] = exception;
                }
            }
            foreach (var (id, exception) in report.Failed)
                BelvirexLog.LogError($"插件 {id} 加载失败: {exception}");
            BelvirexLog.LogInfo($"插件环境已同步: 加载 {report.Loaded.Count} 个, 卸载 {report.Unloaded.Count} 个, 失败 {report.Failed.Count} 个");
        }
        PluginEnvironmentSynced?.Invoke(report);
        return report;
    }

    /// <summary>
    /// A folder whose manifest cannot be read, or names an id already read, is skipped and put in failed
    /// under the folder's name, so the other plug-ins are still listed and loaded.
    /// </summary>
    private Dictionary<string, PluginManifest> ReadManifests(Dictionary<string, Exception> failed)
    {
        var manifests = new Dictionary<string, PluginManifest>();
        foreach (var folder in Directory.EnumerateDirectories(PluginRootDirectory))
        {
            var path = Path.Combine(folder, ManifestFileName);
            if (!File.Exists(path))
                continue;
            try
            {
                var manifest = JsonConvert.DeserializeObject<PluginManifest>(File.ReadAllText(path))!;
                manifests.Add(manifest.Id, manifest);
            }
            catch (Exception exception)
            {
                failed[Path.GetFileName(folder)] = exception;
            }
        }
        return manifests;
    }

    /// <summary>
    /// Unloads every plug-in and deletes its build, so the next sync builds all of them again.
    /// </summary>
    public void ClearAllPluginDll()
    {
        lock (syncLock)
        {
            foreach (var id in CurrentPluginLoadContexts.Keys)
                Unload(id);
            foreach (var folder in Directory.EnumerateDirectories(PluginRootDirectory))
                DeleteBuild(folder);
        }
    }

    /// <summary>
    /// Unloads the plug-in and loads it again; force builds it first, so changed sources take effect.
    /// Its module types replace the old ones. Loaded plug-ins that depend on it are loaded again too, so
    /// they use its new types.
    /// </summary>
    public void ReloadPluginDll(string pluginId, bool force)
    {
        lock (syncLock)
        {
            var manifest = AllPluginManifests.GetValueOrDefault(pluginId)
                ?? throw new InvalidOperationException($"插件 {pluginId} 未安装");
            var unloaded = CurrentPluginLoadContexts.ContainsKey(pluginId) ? UnloadWithDependents(pluginId) : [];
            Load(manifest, force);
            foreach (var dependent in Enumerable.Reverse(unloaded).Where(id => id != pluginId))
                Load(AllPluginManifests[dependent], false);
        }
    }

    private void Load(PluginManifest manifest, bool rebuild)
    {
        var folder = GetPluginDirectoryPath(manifest.Id);
        foreach (var (environment, requirements) in manifest.Environments ?? [])
            PrepareEnvironment(folder, environment, requirements);
        var projects = Directory.GetFiles(folder, "*.csproj");
        if (projects.Length != 1)
            throw new InvalidOperationException($"插件 {manifest.Id} 的文件夹中应有且只有一个 .csproj 项目");
        var project = projects[0];
        var buildFolder = Path.Combine(folder, BuildFolderName);
        var assemblyPath = Path.Combine(buildFolder, Path.GetFileNameWithoutExtension(project) + ".dll");
        var builtManifestPath = Path.Combine(buildFolder, ManifestFileName);
        var built = File.Exists(assemblyPath) && File.Exists(builtManifestPath)
            && JsonConvert.DeserializeObject<PluginManifest>(File.ReadAllText(builtManifestPath))?.Version == manifest.Version;
        if (rebuild || !built)
        {
            // A new version may be unpacked with old file times, so only a forced rebuild of the same
            // version may reuse the incremental build.
            if (!built)
                DeleteBuild(folder);
            BelvirexLog.LogInfo($"正在编译插件 {manifest.Id} {manifest.Version}");
            // Build servers left running would hold the redirected output open, so none are kept. The
            // folders end in '/', because a '\' before the closing quote would escape it on Windows.
            BelvirexUtility.Command("dotnet", $"build \"{project}\" -c Release -o \"{buildFolder}\" -nologo -nodeReuse:false -p:UseSharedCompilation=false "
                + $"-p:BelvirexClientDirectory=\"{AppContext.BaseDirectory.TrimEnd('\\', '/')}/\" -p:BelvirexPluginDirectory=\"{PluginRootDirectory}/\"");
            File.Copy(Path.Combine(folder, ManifestFileName), builtManifestPath, true);
        }

        var context = new PluginLoadContext(manifest.Id, manifest.Version, buildFolder, this)
        {
            Dependencies = manifest.Dependencies?.Keys.ToList() ?? [],
        };
        try
        {
            var assembly = context.LoadFromBuild(assemblyPath);
            context.ModuleTypes = ModuleSystem.FindModuleTypes(assembly).ToList();
        }
        catch
        {
            context.Unload();
            throw;
        }
        lock (loadContexts)
            loadContexts[manifest.Id] = context;
        moduleSystem.AddModules(context.ModuleTypes).GetAwaiter().GetResult();
        BelvirexLog.LogInfo($"插件 {manifest.Id} {manifest.Version} 已加载, 含 {context.ModuleTypes.Count} 个模块");
    }

    /// <summary>
    /// Unloads the plug-in after the loaded plug-ins that depend on it; returns the ids in that order.
    /// </summary>
    private List<string> UnloadWithDependents(string pluginId)
    {
        var unloaded = new List<string>();
        foreach (var (id, context) in CurrentPluginLoadContexts)
        {
            if (((PluginLoadContext)context).Dependencies.Contains(pluginId) && CurrentPluginLoadContexts.ContainsKey(id))
                unloaded.AddRange(UnloadWithDependents(id));
        }
        Unload(pluginId);
        unloaded.Add(pluginId);
        return unloaded;
    }

    private void Unload(string pluginId)
    {
        PluginLoadContext context;
        lock (loadContexts)
        {
            context = loadContexts[pluginId];
            loadContexts.Remove(pluginId);
        }
        moduleSystem.RemoveModules(context.ModuleTypes).GetAwaiter().GetResult();
        context.Unload();
        BelvirexLog.LogInfo($"插件 {pluginId} 已卸载");
    }

    private static void DeleteBuild(string pluginFolder)
    {
        foreach (var name in new[] { BuildFolderName, "obj" })
        {
            if (Directory.Exists(Path.Combine(pluginFolder, name)))
                Directory.Delete(Path.Combine(pluginFolder, name), true);
        }
    }

    /// <summary>
    /// Creates the environment's venv once and installs each requirement not installed yet, running pip
    /// in the plug-in's folder so a requirement can name a package kept beside the manifest.
    /// </summary>
    private static void PrepareEnvironment(string pluginFolder, string environment, Dictionary<string, string> requirements)
    {
        var python = GetPythonExecutablePath(environment);
        if (!File.Exists(python))
        {
            BelvirexLog.LogInfo($"正在创建 Python 环境 {environment}");
            BelvirexUtility.Command(OperatingSystem.IsWindows() ? "python" : "python3", $"-m venv \"{GetPythonEnvironmentPath(environment)}\"");
        }
        var installedPath = Path.Combine(GetPythonEnvironmentPath(environment), "belvirex-installed.json");
        var installed = File.Exists(installedPath)
            ? JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(installedPath)) ?? []
            : [];
        BelvirexMirror.SetupEnvironment();
        foreach (var requirement in requirements.Select(pair => pair.Key + pair.Value).Where(r => !installed.Contains(r)))
        {
            BelvirexLog.LogInfo($"正在为 Python 环境 {environment} 安装 {requirement}");
            BelvirexUtility.Command(python, BelvirexMirror.ApplyMirror($"-m pip install --disable-pip-version-check \"{requirement}\""), pluginFolder);
            installed.Add(requirement);
            File.WriteAllText(installedPath, JsonConvert.SerializeObject(installed, Formatting.Indented));
        }
    }

    /// <summary>
    /// Shares the program's own and framework assemblies and the assemblies of loaded plug-ins, so their
    /// types are the same types everywhere; the plug-in's private assemblies come from its build folder.
    /// Files are read into memory, so the plug-in folder can be replaced or deleted while loaded.
    /// </summary>
    private class PluginLoadContext(string pluginId, string version, string buildFolder, PluginContext owner)
        : AssemblyLoadContext(pluginId, isCollectible: true)
    {
        public string Version { get; } = version;
        public List<Type> ModuleTypes { get; set; } = [];
        public List<string> Dependencies { get; init; } = [];

        public Assembly LoadFromBuild(string path)
        {
            using var assembly = new MemoryStream(File.ReadAllBytes(path));
            var symbolsPath = Path.ChangeExtension(path, ".pdb");
            using var symbols = File.Exists(symbolsPath) ? new MemoryStream(File.ReadAllBytes(symbolsPath)) : null;
            return LoadFromStream(assembly, symbols);
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var shared = owner.CurrentPluginLoadContexts.Values
                .SelectMany(context => context.Assemblies)
                .FirstOrDefault(assembly => assembly.GetName().Name == assemblyName.Name);
            if (shared != null)
                return shared;
            try
            {
                return Default.LoadFromAssemblyName(assemblyName);
            }
            catch (Exception exception) when (exception is FileNotFoundException or FileLoadException)
            {
                var path = Path.Combine(buildFolder, assemblyName.Name + ".dll");
                return File.Exists(path) ? LoadFromBuild(path) : null;
            }
        }
    }
}
