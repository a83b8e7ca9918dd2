namespace Belvirex.PluginContext;

/// <summary>
/// What a sync did: the plug-ins it loaded and unloaded, and those that failed with their error.
/// </summary>
public record PluginSyncReport(List<string> Loaded, List<string> Unloaded, Dictionary<string, Exception> Failed);
