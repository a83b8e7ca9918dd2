namespace Belvirex.Framework;

/// <summary>
/// A running character: its module instances and its chat.
/// </summary>
public class ChatActivity(Character character, ChatBot chatBot, ModuleContainer container)
{
    public Character Character { get; } = character;
    public ChatBot ChatBot { get; } = chatBot;
    public ModuleContainer Container { get; } = container;
}

public class ModuleContainer(IEnumerable<object> instances)
{
    public IEnumerable<object> Instances { get; } = [.. instances];
}

public record OccupiedMarker(string Reason);
