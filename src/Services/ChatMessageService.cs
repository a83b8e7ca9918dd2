using Belvirex.Framework;

namespace Belvirex.Components.Services;

/// <summary>
/// The chat board's messages for every character, filled from the chats of the running characters.
/// </summary>
public class ChatMessageService
{
    public ChatMessageService(ChatActivitySystem chatActivitySystem, StorageSystem storageSystem)
    {
    }

    public event Action<string>? MessageChanged;
    public event Action<string>? UserMessageSent;
    public event Action<string, Exception>? ChatExceptionThrew;
    public event Action? ChatbotMapUpdated;

    public string MessageTag { get => throw new NotImplementedException("[chat]"); set => throw new NotImplementedException("[chat]"); }
    public int MaxMessageCount { get => throw new NotImplementedException("[chat]"); set => throw new NotImplementedException("[chat]"); }
    public bool ShowReasoning { get => throw new NotImplementedException("[chat]"); set => throw new NotImplementedException("[chat]"); }

    public List<ChatMessage>? GetMessages(string characterName) => throw new NotImplementedException("[chat]");
    public string GetDraft(string characterName) => throw new NotImplementedException("[chat]");
    public void SetDraft(string characterName, string text) => throw new NotImplementedException("[chat]");
    public void ClearMessages(string characterName) => throw new NotImplementedException("[chat]");
    public void SendMessage(string characterName, string text) => throw new NotImplementedException("[chat]");
}
