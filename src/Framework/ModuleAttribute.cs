namespace Belvirex.Framework;

/// <summary>
/// Marks a module class. EditorUI replaces the generated configuration form; GlobalUI is shown over
/// every page while the module is loaded.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModuleAttribute : Attribute
{
    public string? Name { get; set; }
    public string Description { get; set; } = "";
    public string? Url { get; set; }
    public int LaunchOrder { get; set; }
    public Type? EditorUI { get; set; }
    public Type? GlobalUI { get; set; }
}
