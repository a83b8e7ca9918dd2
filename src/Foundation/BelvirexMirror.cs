using Newtonsoft.Json;

namespace Belvirex.Foundation;

/// <summary>
/// Mirror settings: a URL map applied by plain string replacement to every download address and pip
/// argument the program builds, and environment variables for the Python processes it starts. Both are
/// saved under the storage folder on every change.
/// </summary>
public static class BelvirexMirror
{
    private class MirrorSettings
    {
        public Dictionary<string, string> UrlMap { get; set; } = new();
        public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    }

    private static readonly string settingsFilePath = Path.Combine(BelvirexPath.StorageFolderPath, "Settings", "Mirror.json");
    private static readonly object settingsLock = new();
    private static MirrorSettings settings = File.Exists(settingsFilePath)
        ? JsonConvert.DeserializeObject<MirrorSettings>(File.ReadAllText(settingsFilePath)) ?? new MirrorSettings()
        : new MirrorSettings();

    public static IReadOnlyDictionary<string, string> MirrorUrlMap => settings.UrlMap;
    public static IReadOnlyDictionary<string, string> MirrorEnvironmentVariables => settings.EnvironmentVariables;

    public static void SetMirrorUrlMap(IDictionary<string, string> map) =>
        Save(new MirrorSettings { UrlMap = new(map), EnvironmentVariables = settings.EnvironmentVariables });

    public static void SetMirrorEnvironmentVariables(IDictionary<string, string> variables) =>
        Save(new MirrorSettings { UrlMap = settings.UrlMap, EnvironmentVariables = new(variables) });

    /// <summary>
    /// Puts the mirror variables into this process's environment, so every child process inherits them.
    /// </summary>
    public static void SetupEnvironment()
    {
        foreach (var (key, value) in settings.EnvironmentVariables)
            Environment.SetEnvironmentVariable(key, value);
    }

    public static string ApplyMirror(string text)
    {
        foreach (var (original, mirror) in settings.UrlMap)
        {
            if (!string.IsNullOrEmpty(original))
                text = text.Replace(original, mirror);
        }
        return text;
    }

    private static void Save(MirrorSettings newSettings)
    {
        lock (settingsLock)
        {
            settings = newSettings;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFilePath)!);
            File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(newSettings, Formatting.Indented));
        }
    }
}
