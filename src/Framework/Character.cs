namespace Belvirex.Framework;

public class Character
{
    public string Name { get; set; } = "";

    /// <summary>
    /// The name with every character that a folder name cannot hold replaced, so that it can name the
    /// character's folder while Name stays as typed for routes.
    /// </summary>
    public string StorageKey => string.Concat(Name.Select(c => invalidFolderNameChars.Contains(c) ? '_' : c));

    public string Description { get; set; } = "";
    public string Prompt { get; set; } = "";
    public DateTime Birthday { get; set; } = DateTime.Today;
    public bool AutoActivate { get; set; }
    public HashSet<string> Modules { get; set; } = [];

    // Windows' set, so folders stay portable to the desktop client's own platform.
    private static readonly char[] invalidFolderNameChars =
        [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];
}
