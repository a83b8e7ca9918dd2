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

    /// <summary>
    /// The plug-ins in an order where each comes after its dependencies. A plug-in with a missing or
    /// cyclic dependency, or depending on one that has such an error, is left out and gets its error.
    /// </summary>
    public static List<string> GetLoadOrder(IReadOnlyDictionary<string, PluginManifest> manifests, Dictionary<string, Exception> errors)
    {
        var order = new List<string>();
        var visiting = new HashSet<string>();
        foreach (var id in manifests.Keys.Order())
            Visit(id, manifests, errors, order, visiting);
        return order;
    }

    private static bool Visit(string id, IReadOnlyDictionary<string, PluginManifest> manifests, Dictionary<string, Exception> errors,
        List<string> order, HashSet<string> visiting)
    {
        if (order.Contains(id))
            return true;
        if (errors.ContainsKey(id))
            return false;
        if (!visiting.Add(id))
        {
            errors[id] = new InvalidOperationException($"插件 {id} 存在循环依赖");
            return false;
        }
        foreach (var dependency in manifests[id].Dependencies?.Keys ?? Enumerable.Empty<string>())
        {
            Exception? error = null;
            if (!manifests.ContainsKey(dependency))
                error = new InvalidOperationException($"插件 {id} 依赖的插件 {dependency} 未安装");
            else if (!Visit(dependency, manifests, errors, order, visiting))
                error = errors.ContainsKey(id) ? errors[id] : new InvalidOperationException($"插件 {id} 依赖的插件 {dependency} 无法加载", errors[dependency]);
            if (error != null)
            {
                errors[id] = error;
                visiting.Remove(id);
                return false;
            }
        }
        visiting.Remove(id);
        order.Add(id);
        return true;
    }

    private static int[] ParseSegments(string version) =>
        version.TrimStart('v', 'V').Split('.').Select(s => int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
}
