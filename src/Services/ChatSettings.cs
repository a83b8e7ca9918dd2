/*
 * Chat settings with defaults: a source tag, a 100-message limit, and reasoning shown.
 */
namespace Belvirex.Components.Services
{
    public class ChatSettings
    {
        public string UserTag { get; set; } = "消息来源:[ChatWindow]";
        public int MaxMessageCount { get; set; } = 100;
        public bool ShowReasoning { get; set; } = true;
    }
}
