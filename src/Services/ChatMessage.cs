/*
 * One chat message: its text, optional reasoning and the reason for thinking, whether the user
 * sent it, and inputting and reasoning flags.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Belvirex.Framework;
using Microsoft.SemanticKernel;

namespace Belvirex.Components.Services
{
    public class ChatMessage
    {
        public string Content { get; set; }
        public string Reasoning { get; set; }
        public string ThinkingReason { get; set; }
        public bool IsUser { get; set; }
        public bool IsInputting { get; set; }
        public bool IsReasoning { get; set; }
    }
}
