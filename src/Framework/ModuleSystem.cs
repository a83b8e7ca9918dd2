using System.Reflection;

namespace Belvirex.Framework;

/// <summary>
/// Knows every module type: those of the program's own assembly and those of the loaded plug-ins. It
/// also keeps the category tree of module ids that the module center edits.
/// </summary>
public class ModuleSystem
{
    private const string ModuleFolderKey = "Settings/ModuleFolder";

    private readonly StorageSystem storageSystem;
    private readonly Dictionary<string, Type> modules = [];
    private readonly object modulesLock = new();
    private readonly StringFolder moduleFolder;

    public event Func<List<Type>, Task>? ModulesLoadedAsync;
    public event Func<List<Type>, Task>? ModulesUnloadedAsync;

    public ModuleSystem(StorageSystem storageSystem)
    {
        this.storageSystem = storageSystem;
        moduleFolder = storageSystem.GetObject<StringFolder?>(ModuleFolderKey, null) ?? new StringFolder("全部模块");
        foreach (var type in FindModuleTypes(typeof(ModuleSystem).Assembly))
            modules[GetModuleID(type)] = type;
        AddNewIdsToFolder();
    }

    public static string GetModuleID(Type moduleType) => moduleType.FullName!;

    public static IEnumerable<Type> FindModuleTypes(Assembly assembly) =>
        assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false } && t.GetCustomAttribute<ModuleAttribute>() != null);

    public IEnumerable<Type> GetAllModules()
    {
        lock (modulesLock)
            return [.. modules.Values];
    }

    public Type? GetModule(string moduleId)
    {
        lock (modulesLock)
            return modules.GetValueOrDefault(moduleId);
    }

    public ModuleAttribute? GetModuleAttribute(Type moduleType) => moduleType.GetCustomAttribute<ModuleAttribute>();

    /// <summary>
    /// The live tree: callers change it in place and then call SaveModuleFolder.
    /// </summary>
    public StringFolder GetModuleFolder() => moduleFolder;

    public void SaveModuleFolder()
    {
        lock (moduleFolder)
            storageSystem.SetObject(ModuleFolderKey, moduleFolder);
    }

    /// <summary>
    /// Registers the module types of a loaded plug-in; a type whose id is already known replaces it.
    /// </summary>
    public async Task AddModules(List<Type> moduleTypes)
    {
        lock (modulesLock)
        {
            foreach (var type in moduleTypes)
                modules[GetModuleID(type)] = type;
        }
        AddNewIdsToFolder();
        if (ModulesLoadedAsync is { } handlers)
            await Task.WhenAll(handlers.GetInvocationList().Cast<Func<List<Type>, Task>>().Select(h => h(moduleTypes)));
    }

    public async Task RemoveModules(List<Type> moduleTypes)
    {
        lock (modulesLock)
        {
            foreach (var type in moduleTypes)
            {
                if (modules.GetValueOrDefault(GetModuleID(type)) == type)
                    modules.Remove(GetModuleID(type));
            }
        }
        if (ModulesUnloadedAsync is { } handlers)
            await Task.WhenAll(handlers.GetInvocationList().Cast<Func<List<Type>, Task>>().Select(h => h(moduleTypes)));
    }

    /// <summary>
    /// Ids that vanish stay in the tree; ids that appear go to its root, so every module is reachable.
    /// </summary>
    private void AddNewIdsToFolder()
    {
        lock (moduleFolder)
        {
            var known = moduleFolder.ToHashSet();
            var added = GetAllModules().Select(GetModuleID).Where(id => !known.Contains(id)).ToList();
            if (added.Count == 0)
                return;
            moduleFolder.Strings.AddRange(added);
        }
        SaveModuleFolder();
    }
}
