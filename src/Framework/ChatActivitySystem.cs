namespace Belvirex.Framework;

/// <summary>
/// Starts and stops characters. Every event may be raised off the renderer's thread.
/// </summary>
public class ChatActivitySystem
{
    private readonly Dictionary<Character, ChatActivity> activities = [];
    private readonly object activitiesLock = new();

    public event Action<Character>? Activating;
    public event Action<Character, (string Task, float Progress)>? ActivatingProcess;
    public event Action<ChatActivity>? Activated;
    public event Action<Character, Exception>? ActivationFailed;
    public event Action<ChatActivity>? Deactivating;
    public event Action<ChatActivity>? Deactivated;

    public bool IsActivated(Character character) => GetChatActivity(character) != null;

    public ChatActivity? GetChatActivity(Character character)
    {
        lock (activitiesLock)
            return activities.GetValueOrDefault(character);
    }

    public Task Activate(Character character) => throw new NotImplementedException("[chat]");

    public Task Deactivate(Character character) => throw new NotImplementedException("[chat]");
}
