/*
 * Holds each character's chat board messages and drafts in memory, and links them to the running
 * chats through a name-to-ChatBot map. ChatActivitySystem's Activated and Deactivated events keep
 * that map current. SendMessage adds the user's message, then starts ReplyAsync on the thread
 * pool. ReplyAsync streams reasoning and content into one placeholder reply and raises
 * MessageChanged after each piece. The three settings are read once at construction and saved on
 * every change. Each dictionary and each message list is locked on itself.
 */
using Belvirex.Framework;

namespace Belvirex.Components.Services;

/// <summary>
/// The chat board's messages for every character, filled from the chats of the running characters.
/// Writers lock the list that GetMessages returns; every event may be raised off the renderer's thread.
/// </summary>
public class ChatMessageService
{
    private const string SettingsKey = "Settings/ChatSettings";

    private readonly StorageSystem storageSystem;
    private readonly ChatSettings settings;
    /// <summary>
    /// Keyed by character name. A list is created on first request and is never removed, so the
    /// same list object lasts through stops and restarts.
    /// </summary>
    private readonly Dictionary<string, List<ChatMessage>> messages = [];
    private readonly Dictionary<string, string> drafts = [];
    /// <summary>
    /// Filled only by the activity events, so a character that started before this service was
    /// created is missing until its next start.
    /// </summary>
    private readonly Dictionary<string, ChatBot> chatBots = [];

    public ChatMessageService(ChatActivitySystem chatActivitySystem, StorageSystem storageSystem)
    {
        this.storageSystem = storageSystem;
        settings = storageSystem.GetObject(SettingsKey, new ChatSettings());
        chatActivitySystem.Activated += activity => UpdateChatBot(activity.Character.Name, activity.ChatBot);
        chatActivitySystem.Deactivated += activity => UpdateChatBot(activity.Character.Name, null);
    }

    public event Action<string>? MessageChanged;
    public event Action<string>? UserMessageSent;
    public event Action<string, Exception>? ChatExceptionThrew;
    public event Action? ChatbotMapUpdated;

    /// <summary>
    /// Put on its own line before the user's text in what the model receives; the board shows the
    /// text alone.
    /// </summary>
    public string MessageTag
    {
        get => settings.UserTag;
        set => SaveSettings(() => settings.UserTag = value);
    }

    public int MaxMessageCount
    {
        get => settings.MaxMessageCount;
        set => SaveSettings(() => settings.MaxMessageCount = value);
    }

    public bool ShowReasoning
    {
        get => settings.ShowReasoning;
        set => SaveSettings(() => settings.ShowReasoning = value);
    }

    /// <summary>
    /// Despite the nullable return type, this always returns a list: a missing one is created and
    /// stored.
    /// </summary>
    public List<ChatMessage>? GetMessages(string characterName)
    {
        lock (messages)
        {
            if (!messages.TryGetValue(characterName, out var list))
                messages[characterName] = list = [];
            return list;
        }
    }

    public string GetDraft(string characterName)
    {
        lock (drafts)
            return drafts.GetValueOrDefault(characterName, "");
    }

    public void SetDraft(string characterName, string text)
    {
        lock (drafts)
            drafts[characterName] = text;
    }

    public void ClearMessages(string characterName)
    {
        // A reply that is still streaming keeps filling its message object, but that object is no
        // longer in the cleared list.
        var list = GetMessages(characterName)!;
        lock (list)
            list.Clear();
        MessageChanged?.Invoke(characterName);
    }

    /// <summary>
    /// Adds the user's message and streams the reply into a new message in the background.
    /// </summary>
    public void SendMessage(string characterName, string text)
    {
        ChatBot? chatBot;
        lock (chatBots)
            chatBot = chatBots.GetValueOrDefault(characterName);
        // With no running chat, the error goes out through ChatExceptionThrew and nothing is
        // added.
        if (chatBot == null)
        {
            ChatExceptionThrew?.Invoke(characterName, new InvalidOperationException("角色未运行，请先激活角色喵"));
            return;
        }
        var list = GetMessages(characterName)!;
        Add(list, new ChatMessage { Content = text, IsUser = true });
        UserMessageSent?.Invoke(characterName);
        // The tag is read once per send. With tag "标签:" and text "你好", the model gets "标签:\n你好"
        // while the board shows "你好".
        var tag = MessageTag;
        _ = Task.Run(() => ReplyAsync(characterName, chatBot, list, string.IsNullOrEmpty(tag) ? text : tag + "\n" + text));
    }

    private async Task ReplyAsync(string characterName, ChatBot chatBot, List<ChatMessage> list, string text)
    {
        // The placeholder is added before the first piece arrives, so the board can show a typing
        // reply at once.
        var reply = new ChatMessage { Content = "", IsInputting = true };
        Add(list, reply);
        MessageChanged?.Invoke(characterName);
        try
        {
            await foreach (var (reasoning, content) in chatBot.ChatAsync(text))
            {
                lock (list)
                {
                    // IsReasoning ends up true only when the latest piece carried reasoning and no
                    // content; a piece with both leaves it false.
                    if (reasoning.Length > 0)
                    {
                        reply.Reasoning += reasoning;
                        reply.IsReasoning = true;
                    }
                    if (content.Length > 0)
                    {
                        reply.Content += content;
                        reply.IsReasoning = false;
                    }
                }
                MessageChanged?.Invoke(characterName);
            }
        }
        catch (OperationCanceledException) when (chatBot.ChatBreakTokenSource.IsCancellationRequested)
        {
            // Interrupted by the user: the part that arrived stays, no error is shown.
        }
        catch (Exception exception)
        {
            ChatExceptionThrew?.Invoke(characterName, exception);
        }
        // A reply that got neither content nor reasoning, as after an early error, is removed so
        // the board keeps no empty bubble.
        lock (list)
        {
            reply.IsInputting = false;
            reply.IsReasoning = false;
            if (reply.Content.Length == 0 && string.IsNullOrEmpty(reply.Reasoning))
                list.Remove(reply);
        }
        MessageChanged?.Invoke(characterName);
    }

    private void Add(List<ChatMessage> list, ChatMessage message)
    {
        lock (list)
        {
            list.Add(message);
            // Trimming drops the oldest messages: with MaxMessageCount 10 and 11 messages,
            // RemoveRange(0, 1) removes the first. A limit of 0 removes every message, including
            // the one just added.
            if (list.Count > MaxMessageCount)
                list.RemoveRange(0, list.Count - MaxMessageCount);
        }
    }

    private void UpdateChatBot(string characterName, ChatBot? chatBot)
    {
        lock (chatBots)
        {
            if (chatBot == null)
                chatBots.Remove(characterName);
            else
                chatBots[characterName] = chatBot;
        }
        // Raised after the lock is released, so handlers can call back into the service.
        ChatbotMapUpdated?.Invoke();
    }

    /// <summary>
    /// Locking the settings object makes the change and the save one step for concurrent setters.
    /// </summary>
    private void SaveSettings(Action change)
    {
        lock (settings)
        {
            change();
            storageSystem.SetObject(SettingsKey, settings);
        }
    }
}
