using Belvirex.Foundation;
using Microsoft.SemanticKernel.ChatCompletion;

namespace Belvirex.Framework;

public class ChatBot
{
    public CancellationTokenSource ChatBreakTokenSource { get; } = new();
    public ChatHistory ChatHistory { get; } = new();
    public LockedValue<List<OccupiedMarker>> ResourceOccupiedReason { get; } = new([]);
    public bool IsChatOccupied => throw new NotImplementedException("[chat]");
    public bool IsChatHistoryOccupied => throw new NotImplementedException("[chat]");

    public event Action? ChatHistoryEditing;
    public event Action? ChatHistoryEdited;

    public void EditChatHistory(Action<ChatBot> edit, string reason) => throw new NotImplementedException("[chat]");

    public Task EditChatHistoryAsync(Func<ChatBot, Task> edit, string reason) => throw new NotImplementedException("[chat]");
}
