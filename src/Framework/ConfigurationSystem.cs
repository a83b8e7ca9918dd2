using Belvirex.Foundation;
using Newtonsoft.Json;

namespace Belvirex.Framework;

/// <summary>
/// One JSON file per configurable module and storage key. The empty key is the global configuration;
/// a character's StorageKey is that character's own copy, which falls back to the global one.
/// </summary>
public class ConfigurationSystem
{
    private readonly object fileLock = new();

    public bool CanConfiguration(Type moduleType) => GetConfigurationType(moduleType) != null;

    public object GetConfiguration(Type moduleType, string storageKey)
    {
        var configurationType = GetConfigurationType(moduleType)
            ?? throw new ArgumentException($"模块 {moduleType.FullName} 不可配置");
        var filePath = GetConfigurationFilePath(moduleType, storageKey);
        lock (fileLock)
        {
            if (filePath != null)
                return JsonConvert.DeserializeObject(File.ReadAllText(filePath), configurationType)!;
        }
        return Activator.CreateInstance(configurationType)!;
    }

    public void SetConfiguration(Type moduleType, object configuration, string storageKey)
    {
        var filePath = GetFilePath(moduleType, storageKey);
        lock (fileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(configuration, Formatting.Indented));
        }
    }

    /// <summary>
    /// True only for the key's own entry, not for one it falls back to.
    /// </summary>
    public bool HasConfiguration(Type moduleType, string storageKey) => File.Exists(GetFilePath(moduleType, storageKey));

    public void DeleteConfiguration(Type moduleType, string storageKey)
    {
        lock (fileLock)
            File.Delete(GetFilePath(moduleType, storageKey));
    }

    /// <summary>
    /// The file that GetConfiguration reads for this key, or null when it would make a new default.
    /// </summary>
    public string? GetConfigurationFilePath(Type moduleType, string storageKey) =>
        new[] { GetFilePath(moduleType, storageKey), GetFilePath(moduleType, "") }.FirstOrDefault(File.Exists);

    private static string GetFilePath(Type moduleType, string storageKey) =>
        Path.Combine(BelvirexPath.StorageFolderPath, storageKey, "Configurations", ModuleSystem.GetModuleID(moduleType) + ".json");

    private static Type? GetConfigurationType(Type moduleType) =>
        moduleType.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConfigurable<>))
            ?.GetGenericArguments()[0];
}
