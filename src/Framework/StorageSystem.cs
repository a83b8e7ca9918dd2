using Belvirex.Foundation;
using Newtonsoft.Json;

namespace Belvirex.Framework;

/// <summary>
/// Small settings objects kept as JSON files under the storage folder. A key may hold '/', e.g.
/// "Settings/PluginNoticeConfig" is stored as Settings/PluginNoticeConfig.json.
/// </summary>
public class StorageSystem
{
    private readonly object fileLock = new();

    public T GetObject<T>(string path, T defaultValue)
    {
        var filePath = GetFilePath(path);
        lock (fileLock)
        {
            if (!File.Exists(filePath))
                return defaultValue;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath)) ?? defaultValue;
        }
    }

    public void SetObject<T>(string path, T value)
    {
        var filePath = GetFilePath(path);
        lock (fileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }

    private static string GetFilePath(string path) => Path.Combine(BelvirexPath.StorageFolderPath, path + ".json");
}
