using System.Collections;
using Newtonsoft.Json;

namespace Belvirex.Framework;

/// <summary>
/// A named folder of strings and sub-folders. Enumerating it yields every string in it and below.
/// </summary>
[JsonObject]
public class StringFolder(string name) : IEnumerable<string>
{
    public string Name { get; set; } = name;
    public List<StringFolder> Folders { get; } = [];
    public List<string> Strings { get; } = [];

    /// <summary>
    /// Whether the folder is this one or lies anywhere below it.
    /// </summary>
    public bool Holds(StringFolder folder) => folder == this || Folders.Any(f => f.Holds(folder));

    public IEnumerator<string> GetEnumerator() => Strings.Concat(Folders.SelectMany(f => f)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
