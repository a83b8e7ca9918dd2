namespace Belvirex.Components.Services;

/// <summary>
/// Asks the system page to open a tab. A request made before the page subscribes is kept and handed to
/// the next subscriber.
/// </summary>
public static class NavigationHub
{
    private static readonly object hubLock = new();
    private static readonly List<Action<string>> handlers = [];
    private static string? pendingTab;

    public static void RequestTab(string tabKey)
    {
        Action<string>[] current;
        lock (hubLock)
        {
            current = [.. handlers];
            pendingTab = current.Length == 0 ? tabKey : null;
        }
        foreach (var handler in current)
            handler(tabKey);
    }

    public static void Subscribe(Action<string> handler)
    {
        string? tab;
        lock (hubLock)
        {
            handlers.Add(handler);
            tab = pendingTab;
            pendingTab = null;
        }
        if (tab != null)
            handler(tab);
    }

    public static void Unsubscribe(Action<string> handler)
    {
        lock (hubLock)
            handlers.Remove(handler);
    }
}
