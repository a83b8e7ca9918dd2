/*
 * Razor component code-behind that shows a chat bot's history as a role-filtered list, with delete
 * and edit actions. On init it subscribes to the bot's editing and edited events and takes a first
 * snapshot, and Dispose unsubscribes them. Rendering reads a copied list that is refreshed only
 * while the history is not occupied. An edit holds the history through EditChatHistoryAsync while
 * the dialog is open, and confirming writes the new text into the message and releases that hold.
 */
using Belvirex.Framework;
using Belvirex.Foundation;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Agents;
using System.Linq;

namespace Belvirex.Components.Pages.CharacterWorkspacePage
{
    public partial class ChatHistoryUI
    {
        /// <summary>
        /// Dereferenced with ! in OnInitialized and Dispose, so it must be set before the component
        /// initializes.
        /// </summary>
        [Parameter]
        public ChatActivity? ChatActivity { get; set; }

        private bool editVisible;

        private ChatMessageContent? editingMessage;
        private string? editingContent = "";

        /// <summary>
        /// GetFilteredHistory recognises "Chat", "System" and "Memory"; any other value, "All"
        /// included, shows every message.
        /// </summary>
        private string? historyRoleFilter = "All";

        protected override void OnInitialized()
        {
            // 订阅可变操作期间的 UI 更新
            ChatActivity!.ChatBot.ChatHistoryEditing += OnChatHistoryEditing;
            // 订阅可变操作结束后的 UI 更新
            ChatActivity!.ChatBot.ChatHistoryEdited += OnChatHistoryEdited;
            // 主动更新一次
            OnChatHistoryEdited();
        }

        /// <summary>
        /// 可变操作期间，镜子互斥。
        /// </summary>
        List<ChatMessageContent> chatHistoryMirror = [];

        public void Dispose()
        {
            ChatActivity!.ChatBot.ChatHistoryEditing -= OnChatHistoryEditing;
            ChatActivity!.ChatBot.ChatHistoryEdited -= OnChatHistoryEdited;
        }

        private void OnChatHistoryEditing() => InvokeAsync(StateHasChanged);
        private void OnChatHistoryEdited()
        {
            // AI 上下文互斥，防止数据污染。
            if (ChatActivity!.ChatBot.IsChatHistoryOccupied == true)
            {
                // The previous snapshot stays on screen until a later call finds the history free.
                return;
            }

            // The list is rendered from this copy rather than the live history, so rendering never
            // enumerates the history while another operation mutates it. A new copy replaces the
            // old one, which a render on the renderer's thread may still be enumerating.
            chatHistoryMirror = [.. ChatActivity!.ChatBot.ChatHistory];
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Matching ignores case through ToLower, so "Tool" gives "purple"; a null or unlisted role
        /// gives "default".
        /// </summary>
        private string GetRoleColor(string? role) => role?.ToLower() switch
        {
            "user" => "blue",
            "assistant" => "green",
            "system" => "orange",
            "tool" => "purple",
            _ => "default"
        };

        private bool IsKeyMemory(ChatMessageContent content)
        {
            if (string.IsNullOrEmpty(content.Content))
                return false;
            // A message counts as a memory entry only when this prefix is at the very start of its
            // text.
            return content.Content.StartsWith("[记忆存档");
        }

        private IEnumerable<ChatMessageContent> GetFilteredHistory()
        {
            var source = chatHistoryMirror.AsEnumerable();

            return historyRoleFilter switch
            {
                "Chat" => source.Where(c =>
                    !IsKeyMemory(c) && (c.Role.ToString().Equals("user", StringComparison.OrdinalIgnoreCase) ||
                   c.Role.ToString().Equals("assistant", StringComparison.OrdinalIgnoreCase))),
                "System" => source.Where(c => c.Role.ToString().Equals("system", StringComparison.OrdinalIgnoreCase)),
                "Memory" => source.Where(c => IsKeyMemory(c)),
                _ => source // "All"
            };
        }

        private void DeleteMessage(ChatMessageContent content)
        {
            ChatActivity!.ChatBot.EditChatHistory(t => t.ChatHistory.Remove(content), "删除上下文");
        }

        private async void StartEditMessage(ChatMessageContent content)
        {
            try
            {
                editingMessage = content;
                editingContent = content.Content ?? "";
                editVisible = true;
                // The delegate polls every 100 ms until editVisible is false, so the history stays
                // occupied for as long as the dialog is open.
                await ChatActivity!.ChatBot.EditChatHistoryAsync(async t =>
                {
                    // 阻塞到弹窗关闭
                    while (editVisible)
                        await Task.Delay(100);
                }, "编辑上下文");
            }
            catch (Exception ex)
            {
                BelvirexLog.LogError(ex);
            }
        }

        private void OnConfirmEdit()
        {
            if (editingMessage is null)
                return;

            // The text is written before editVisible is cleared, so the change lands while the
            // history is still held, and the polling loop then ends.
            editingMessage.Content = editingContent;
            editVisible = false;
        }
    }
}
