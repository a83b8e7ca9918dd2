using Newtonsoft.Json;

namespace Belvirex.Foundation;

/// <summary>
/// The program's folders. The chosen folders are kept in a small file beside the program and read once
/// at start, so a change made through the setters takes effect at the next start.
/// </summary>
public static class BelvirexPath
{
    private class PathSettings
    {
        public string? StorageFolderPath { get; set; }
        public string? RuntimeFolderPath { get; set; }
    }

    private static readonly string settingsFilePath = Path.Combine(AppContext.BaseDirectory, "belvirex-path.json");
    private static readonly object settingsLock = new();

    public static string AppPath { get; } = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "belvirex-client");

    public static string StorageFolderPath { get; }
    public static string RuntimeFolderPath { get; }

    /// <summary>
    /// Created on every call, so a cleaned-up temp folder does not break its users.
    /// </summary>
    public static string TempFolderPath => Directory.CreateDirectory(Path.Combine(RuntimeFolderPath, "Temp")).FullName;

    static BelvirexPath()
    {
        var settings = ReadSettings();
        // A blank saved path, as the path step lets one be saved, means the default folder too.
        StorageFolderPath = Directory.CreateDirectory(string.IsNullOrWhiteSpace(settings.StorageFolderPath) ? Path.Combine(AppContext.BaseDirectory, "Storage") : settings.StorageFolderPath).FullName;
        RuntimeFolderPath = Directory.CreateDirectory(string.IsNullOrWhiteSpace(settings.RuntimeFolderPath) ? Path.Combine(AppContext.BaseDirectory, "Runtime") : settings.RuntimeFolderPath).FullName;
    }

    public static void SetStorageFolderPath(string path) => UpdateSettings(s => s.StorageFolderPath = path);

    public static void SetRuntimeFolderPath(string path) => UpdateSettings(s => s.RuntimeFolderPath = path);

    private static PathSettings ReadSettings() =>
        File.Exists(settingsFilePath)
            ? JsonConvert.DeserializeObject<PathSettings>(File.ReadAllText(settingsFilePath)) ?? new PathSettings()
            : new PathSettings();

    private static void UpdateSettings(Action<PathSettings> change)
    {
        lock (settingsLock)
        {
            var settings = ReadSettings();
            change(settings);
            File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
