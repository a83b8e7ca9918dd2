using System.ClientModel.Primitives;
using System.Text;
using System.Text.Json;
using Belvirex.Foundation;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Newtonsoft.Json;

namespace Belvirex.Framework;

/// <summary>
/// One character's chat with the model set in the welcome wizard. The history starts with the
/// character's prompt as system message and is saved in the character's folder after every change.
/// </summary>
public class ChatBot
{
    private const string HistoryFileName = "ChatHistory.json";

    private record SavedMessage(string Role, string? AuthorName, string? Content);

    private readonly IChatCompletionService chatService;
    private readonly string historyFilePath;
    // One reply at a time: a message sent meanwhile waits for its turn.
    private readonly SemaphoreSlim chatLock = new(1, 1);
    // Every change of the history holds it: the context tab's edits and a reply's own turns.
    private readonly SemaphoreSlim historyLock = new(1, 1);
    private bool stopped;

    public CancellationTokenSource ChatBreakTokenSource { get; } = new();
    public ChatHistory ChatHistory { get; } = new();
    public LockedValue<List<OccupiedMarker>> ResourceOccupiedReason { get; } = new([]);
    public bool IsChatOccupied => chatLock.CurrentCount == 0;
    public bool IsChatHistoryOccupied => historyLock.CurrentCount == 0;

    public event Action? ChatHistoryEditing;
    public event Action? ChatHistoryEdited;

    public ChatBot(Character character, LlmSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.Endpoint) || string.IsNullOrWhiteSpace(settings.ApiKey) || string.IsNullOrWhiteSpace(settings.ModelId))
            throw new InvalidOperationException("尚未配置大模型：请在欢迎向导的“LLM 配置”一步填写接口地址、API 密钥和模型");
#pragma warning disable SKEXP0010 // the constructor taking an endpoint is marked experimental
        chatService = new OpenAIChatCompletionService(settings.ModelId, new Uri(settings.Endpoint), settings.ApiKey);
#pragma warning restore SKEXP0010
        historyFilePath = Path.Combine(CharacterSystem.GetCharacterFolderPath(character), HistoryFileName);
        if (File.Exists(historyFilePath))
        {
            foreach (var saved in JsonConvert.DeserializeObject<List<SavedMessage>>(File.ReadAllText(historyFilePath)) ?? [])
                ChatHistory.Add(new ChatMessageContent(new AuthorRole(saved.Role), saved.Content) { AuthorName = saved.AuthorName });
        }
        // The character's current prompt replaces the saved one, so prompt edits reach a restarted chat.
        if (ChatHistory.Count > 0 && ChatHistory[0].Role == AuthorRole.System)
            ChatHistory[0].Content = character.Prompt;
        else
            ChatHistory.Insert(0, new ChatMessageContent(AuthorRole.System, character.Prompt));
    }

    public void EditChatHistory(Action<ChatBot> edit, string reason)
    {
        historyLock.Wait();
        var marker = BeginEdit(reason);
        try
        {
            edit(this);
        }
        finally
        {
            EndEdit(marker);
        }
    }

    public Task EditChatHistoryAsync(Func<ChatBot, Task> edit, string reason) => EditChatHistoryAsync(edit, reason, CancellationToken.None);

    /// <summary>
    /// Sends a user turn and streams the reply as pieces of reasoning and content. Cancelling
    /// ChatBreakTokenSource ends the reply; the part that had arrived stays in the history.
    /// </summary>
    public async IAsyncEnumerable<(string Reasoning, string Content)> ChatAsync(string message)
    {
        var token = ChatBreakTokenSource.Token;
        await chatLock.WaitAsync(token);
        var marker = new OccupiedMarker("正在回复");
        ResourceOccupiedReason.Query(list => list.Add(marker));
        var reply = new StringBuilder();
        try
        {
            if (stopped)
                throw new InvalidOperationException("角色已停止运行");
            ChatHistory request = null!;
            await EditChatHistoryAsync(bot =>
            {
                bot.ChatHistory.AddUserMessage(message);
                request = [.. bot.ChatHistory];
                return Task.CompletedTask;
            }, "发送消息", token);
            await foreach (var update in chatService.GetStreamingChatMessageContentsAsync(request, cancellationToken: token))
            {
                reply.Append(update.Content);
                yield return (ReadReasoning(update), update.Content ?? "");
            }
        }
        finally
        {
            if (reply.Length > 0)
                await EditChatHistoryAsync(bot => { bot.ChatHistory.AddAssistantMessage(reply.ToString()); return Task.CompletedTask; }, "保存回复");
            ResourceOccupiedReason.Query(list => list.Remove(marker));
            chatLock.Release();
        }
    }

    /// <summary>
    /// Waits for the running reply (an interrupt ends it early); later messages are refused.
    /// </summary>
    internal async Task StopAsync()
    {
        await chatLock.WaitAsync();
        stopped = true;
        chatLock.Release();
    }

    private async Task EditChatHistoryAsync(Func<ChatBot, Task> edit, string reason, CancellationToken token)
    {
        await historyLock.WaitAsync(token);
        var marker = BeginEdit(reason);
        try
        {
            await edit(this);
        }
        finally
        {
            EndEdit(marker);
        }
    }

    private OccupiedMarker BeginEdit(string reason)
    {
        var marker = new OccupiedMarker(reason);
        ResourceOccupiedReason.Query(list => list.Add(marker));
        ChatHistoryEditing?.Invoke();
        return marker;
    }

    /// <summary>
    /// Saves and frees the history before ChatHistoryEdited, whose handlers skip an occupied history.
    /// </summary>
    private void EndEdit(OccupiedMarker marker)
    {
        try
        {
            var saved = ChatHistory.Select(m => new SavedMessage(m.Role.Label, m.AuthorName, m.Content)).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(historyFilePath)!);
            File.WriteAllText(historyFilePath, JsonConvert.SerializeObject(saved, Formatting.Indented));
        }
        finally
        {
            ResourceOccupiedReason.Query(list => list.Remove(marker));
            historyLock.Release();
        }
        ChatHistoryEdited?.Invoke();
    }

    /// <summary>
    /// OpenAI-compatible servers send the reasoning as delta.reasoning_content, which the OpenAI
    /// client keeps only in the update's raw JSON.
    /// </summary>
    private static string ReadReasoning(StreamingChatMessageContent update)
    {
        if (update.InnerContent is not OpenAI.Chat.StreamingChatCompletionUpdate inner)
            return "";
        using var json = JsonDocument.Parse(ModelReaderWriter.Write(inner));
        return json.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0
               && choices[0].TryGetProperty("delta", out var delta)
               && delta.TryGetProperty("reasoning_content", out var reasoning) && reasoning.ValueKind == JsonValueKind.String
            ? reasoning.GetString()!
            : "";
    }
}
