namespace Belvirex.PluginContext;

public static class DependencyResolver
{
    /// <summary>
    /// Compares dotted versions segment by segment as numbers, so "1.10" comes after "1.9"; a missing
    /// segment counts as 0.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var left = ParseSegments(a);
        var right = ParseSegments(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var compared = left.ElementAtOrDefault(i).CompareTo(right.ElementAtOrDefault(i));
            if (compared != 0)
                return compared;
        }
        return 0;
    }

    public static int GetMajorVersion(string version) => ParseSegments(version).FirstOrDefault();

    private static int[] ParseSegments(string version) =>
        version.TrimStart('v', 'V').Split('.').Select(s => int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}
