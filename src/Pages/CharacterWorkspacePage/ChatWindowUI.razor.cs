/*
 * Renders one character's chat panel as a Blazor component, built by hand on a RenderTreeBuilder:
 * a settings toolbar, the message list, and an input box with a send button when a chat activity
 * is present. Messages and the draft are read from the injected ChatMessageService at
 * initialization, and service events trigger re-renders marshalled onto the renderer through
 * InvokeAsync. After each render, inline JavaScript is wired to the DOM for auto-scrolling,
 * splitter dragging, Enter-to-send and paste handling; Enter and pasted images call back into .NET
 * through a DotNetObjectReference. A polling loop started at initialization tracks whether the
 * chat bot is busy until Dispose sets the flag that ends it.
 */
using AntDesign;
using Belvirex.Components.Services;
using Belvirex.Components.Shared.Common;
using Belvirex.Foundation;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using OneOf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Belvirex.Components.Pages.CharacterWorkspacePage
{
    /// <summary>
    /// Render-tree sequence numbers below are hard-coded and distinct across all builder methods,
    /// so the diffing algorithm can match frames between renders; new frames need fresh numbers
    /// rather than reused ones.
    /// </summary>
    public class ChatWindowUI : ComponentBase, IDisposable
    {
        [Parameter] public Character Character { get; set; }
        [Parameter] public ChatActivity ChatActivity { get; set; }
        [Inject] private ChatMessageService ChatMessageService { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }

        /// <summary>
        /// Written only by MonitorChatActivity; true while the bot or its history is occupied or
        /// any occupancy marker exists, and it shows the busy tag over the input.
        /// </summary>
        private bool isWorking = false;
        /// <summary>
        /// Stays null if the service returns no store for this character, which renders a distinct
        /// empty-state message.
        /// </summary>
        private List<ChatMessage> messages = null;
        /// <summary>
        /// Set by the service's error event and cleared through ErrorWindowUI's ValueChanged
        /// callback; passed to that window on each render.
        /// </summary>
        private Exception chatException = null;

        private string inputText = "";
        /// <summary>
        /// Occupancy reasons joined with " | "; an empty value makes the busy tag fall back to its
        /// default text.
        /// </summary>
        private string occupiedReasonText = "";

        /// <summary>
        /// Checked by the polling loop on each pass so the loop ends once the component is
        /// disposed.
        /// </summary>
        private bool isDisposed = false;
        /// <summary>
        /// Used as the TextArea's render key; incrementing it makes Blazor discard and recreate the
        /// input, which clears it even if the browser holds text the binding has not seen.
        /// </summary>
        private int inputVersion = 0;
        /// <summary>
        /// Null until the first render completes and again after Dispose; the JS setup calls that
        /// need a callback target are skipped while it is null.
        /// </summary>
        private DotNetObjectReference<ChatWindowUI> dotNetRef;

        /// <summary>
        /// Builds a vertical Flex filling the container with toolbar, message area and optional
        /// input area, then the error window and the style and script markup as siblings of that
        /// Flex.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Flex>(0);
            builder.AddComponentParameter(1, "Style", "height: 100%; width: 100%; display: flex; flex-direction: column; overflow: hidden;");
            builder.AddComponentParameter(2, "Direction", FlexDirection.Vertical);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
            {
                layout.OpenComponent<Flex>(4);
                layout.AddComponentParameter(5, "Justify", OneOf<FlexJustify, string>.FromT0(FlexJustify.SpaceBetween));
                layout.AddComponentParameter(6, "Align", OneOf<FlexAlign, string>.FromT0(FlexAlign.Center));
                layout.AddComponentParameter(7, "Style", "padding: 8px 16px; background: rgba(0,0,0,0.02); border-bottom: 1px solid #f0f0f0;");
                layout.AddAttribute(8, "ChildContent", (RenderFragment)BuildToolbar);
                layout.CloseComponent();

                BuildMessageArea(layout);

                // Without a chat activity the panel is read-only: no splitter, text box or send
                // button is rendered.
                if (ChatActivity is not null)
                {
                    BuildInputArea(layout);
                }
            }));
            builder.CloseComponent();

            // Two-way binding: the window receives the current exception and writes back whatever
            // value it reports, so a dismissal resets chatException to what the window sends.
            builder.OpenComponent<ErrorWindowUI>(139);
            builder.AddComponentParameter(140, "Title", "聊天出错喵！");
            builder.AddComponentParameter(141, "Value", chatException);
            builder.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<Exception>(this, value => chatException = value));
            builder.CloseComponent();

            // The style and script blocks are emitted on every render; the script assigns
            // functions on window, so each render redefines them with the same bodies.
            builder.AddMarkupContent(144, ChatStyleMarkup);
            builder.AddMarkupContent(145, ChatScriptMarkup);
        }

        /// <summary>
        /// Toolbar controls bind straight to properties on the injected service rather than to
        /// fields here, so edits land on the service object immediately and affect every component
        /// sharing that service instance.
        /// </summary>
        private void BuildToolbar(RenderTreeBuilder toolbar)
        {
            toolbar.OpenElement(9, "div");
            toolbar.AddAttribute(10, "style", "display: flex; align-items: center; gap: 8px;");

            toolbar.OpenComponent<Text>(11);
            toolbar.AddComponentParameter(12, "Type", TextElementType.Secondary);
            toolbar.AddComponentParameter(13, "Style", "font-size: 12px;");
            toolbar.AddAttribute(14, "ChildContent", (RenderFragment)(label => label.AddContent(15, "消息前缀:")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<Input<string>>(17);
            toolbar.AddComponentParameter(18, "Placeholder", "");
            toolbar.AddComponentParameter(19, "Size", InputSize.Small);
            toolbar.AddComponentParameter(20, "Style", "width: 200px; border-radius: 4px;");
            toolbar.AddComponentParameter(21, "Value", ChatMessageService.MessageTag);
            toolbar.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ChatMessageService.MessageTag = value));
            toolbar.AddComponentParameter(23, "ValueExpression", (Expression<Func<string>>)(() => ChatMessageService.MessageTag));
            toolbar.CloseComponent();

            toolbar.OpenComponent<Text>(25);
            toolbar.AddComponentParameter(26, "Type", TextElementType.Secondary);
            toolbar.AddComponentParameter(27, "Style", "font-size: 12px;");
            toolbar.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, "最大条数:")));
            toolbar.CloseComponent();

            // Bounds the message-count field to 10..10000 on the input side; the service property
            // itself is assigned whatever value the control reports.
            toolbar.OpenComponent<InputNumber<int>>(31);
            toolbar.AddComponentParameter(32, "Min", 10);
            toolbar.AddComponentParameter(33, "Max", 10000);
            toolbar.AddComponentParameter(34, "Size", InputSize.Small);
            toolbar.AddComponentParameter(35, "Style", "width: 80px; border-radius: 4px;");
            toolbar.AddComponentParameter(36, "Value", ChatMessageService.MaxMessageCount);
            toolbar.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int>(this, value => ChatMessageService.MaxMessageCount = value));
            toolbar.AddComponentParameter(38, "ValueExpression", (Expression<Func<int>>)(() => ChatMessageService.MaxMessageCount));
            toolbar.CloseComponent();

            toolbar.OpenComponent<Text>(40);
            toolbar.AddComponentParameter(41, "Type", TextElementType.Secondary);
            toolbar.AddComponentParameter(42, "Style", "font-size: 12px;");
            toolbar.AddAttribute(43, "ChildContent", (RenderFragment)(label => label.AddContent(44, "展开思考:")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<Switch>(46);
            toolbar.AddComponentParameter(47, "Value", ChatMessageService.ShowReasoning);
            toolbar.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ChatMessageService.ShowReasoning = value));
            toolbar.AddComponentParameter(49, "ValueExpression", (Expression<Func<bool>>)(() => ChatMessageService.ShowReasoning));
            toolbar.CloseComponent();

            toolbar.CloseElement();

            toolbar.OpenComponent<Button>(51);
            toolbar.AddComponentParameter(52, "Icon", IconType.Outline.Clear);
            toolbar.AddComponentParameter(53, "Type", ButtonType.Link);
            toolbar.AddComponentParameter(54, "Danger", true);
            // Clearing goes through the service by character name; see OnClear for the re-render
            // that follows.
            toolbar.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
            toolbar.AddAttribute(56, "ChildContent", (RenderFragment)(label => label.AddContent(57, "清理对话日志")));
            toolbar.CloseComponent();
        }

        /// <summary>
        /// The container id messageArea is the hook for setupChatScroll, forceScrollBottom and
        /// setupSplitter, so it must not change without updating the script.
        /// </summary>
        private void BuildMessageArea(RenderTreeBuilder area)
        {
            area.OpenElement(59, "div");
            area.AddAttribute(60, "style", "flex: 1 1 auto; overflow-y: auto; padding: 24px; min-height: 100px;");
            area.AddAttribute(61, "id", "messageArea");

            // A null list and an empty list render different Empty placeholders: the first means
            // no store exists, the second that the conversation has no messages yet.
            if (messages is null)
            {
                area.OpenComponent<Empty>(100);
                area.AddComponentParameter(101, "Description", OneOf<string, bool?>.FromT0("消息存储不存在！"));
                area.CloseComponent();
            }
            else if (messages.Count == 0)
            {
                area.OpenComponent<Empty>(62);
                area.AddComponentParameter(63, "Style", "margin-top: 100px");
                area.AddComponentParameter(64, "Description", OneOf<string, bool?>.FromT0("暂无聊天信息，开始对话吧喵！"));
                area.CloseComponent();
            }
            else
            {
                // Holds the list object's monitor while enumerating, so any writer that locks the
                // same list instance cannot modify it mid-render and cause an enumeration
                // exception.
                lock (messages)
                {
                    foreach (var message in messages)
                    {
                        area.OpenElement(65, "div");
                        // User messages use row-reverse so their bubble sits on the right; all
                        // others are laid out left to right.
                        area.AddAttribute(66, "style", "display: flex; margin-bottom: 16px; width: 100%; " + (message.IsUser ? "flex-direction: row-reverse" : "flex-direction: row"));
                        area.OpenElement(67, "div");
                        area.AddAttribute(68, "class", "chat-bubble " + (message.IsUser ? "chat-bubble-user" : "chat-bubble-ai"));
                        area.OpenComponent<Flex>(69);
                        area.AddComponentParameter(70, "Direction", FlexDirection.Vertical);
                        area.AddComponentParameter(71, "Gap", OneOf<FlexGap, string>.FromT1("small"));
                        // C# foreach declares a fresh variable per iteration, so each bubble
                        // fragment captures its own message even though the fragment runs later.
                        area.AddAttribute(72, "ChildContent", (RenderFragment)(bubble => BuildMessageBubble(bubble, message)));
                        area.CloseComponent();
                        area.CloseElement();
                        area.CloseElement();
                    }
                }
            }

            area.CloseElement();
        }

        /// <summary>
        /// Renders optional reasoning as a collapsible details block, then the message text, then a
        /// typing indicator outside the content div while the message is still being produced.
        /// </summary>
        private void BuildMessageBubble(RenderTreeBuilder bubble, ChatMessage message)
        {
            bubble.OpenElement(73, "div");
            bubble.AddAttribute(74, "class", "chat-message-content");

            if (!string.IsNullOrEmpty(message.Reasoning))
            {
                bubble.OpenElement(75, "details");
                bubble.AddAttribute(76, "class", "chat-reasoning");
                // Blazor writes a boolean attribute only when true, so the block starts expanded
                // exactly when ShowReasoning is on; a user toggle in the browser is replaced
                // whenever this frame is re-rendered with a different value.
                bubble.AddAttribute(77, "open", ChatMessageService.ShowReasoning);

                bubble.OpenElement(78, "summary");
                bubble.AddAttribute(79, "class", "chat-reasoning-title");
                bubble.OpenComponent<Icon>(80);
                // Spinner icon while reasoning is still in progress, bulb icon once it has
                // finished.
                bubble.AddComponentParameter(81, "Type", message.IsReasoning ? IconType.Outline.Loading : IconType.Outline.Bulb);
                bubble.CloseComponent();
                bubble.AddContent(82, "思考过程");
                bubble.CloseElement();

                // The reason line is rendered only when the message carries one; reasoning text
                // alone produces just the title and content.
                if (!string.IsNullOrEmpty(message.ThinkingReason))
                {
                    bubble.OpenElement(83, "div");
                    bubble.AddAttribute(84, "class", "chat-reasoning-reason");
                    bubble.AddContent(85, "思考原因：");
                    bubble.AddContent(86, message.ThinkingReason);
                    bubble.CloseElement();
                }

                bubble.OpenElement(87, "div");
                bubble.AddAttribute(88, "class", "chat-reasoning-content");
                bubble.AddContent(89, message.Reasoning);
                bubble.CloseElement();

                bubble.CloseElement();
            }

            bubble.OpenComponent<Text>(90);
            // pre-wrap keeps the message's own line breaks and spacing rather than collapsing
            // them.
            bubble.AddComponentParameter(91, "Style", "white-space: pre-wrap; font-size: 15px;");
            bubble.AddAttribute(92, "ChildContent", (RenderFragment)(content => content.AddContent(93, message.Content)));
            bubble.CloseComponent();

            bubble.CloseElement();

            if (message.IsInputting)
            {
                bubble.OpenComponent<Text>(94);
                bubble.AddComponentParameter(95, "Style", "color: rgba(0,0,0,0.45); font-size: 12px");
                bubble.AddAttribute(96, "ChildContent", (RenderFragment)(typing =>
                {
                    typing.AddContent(97, "输入中 ");
                    typing.OpenComponent<Icon>(98);
                    typing.AddComponentParameter(99, "Type", IconType.Outline.Loading);
                    typing.CloseComponent();
                }));
                bubble.CloseComponent();
            }
        }

        /// <summary>
        /// Emits the splitter bar and the input row; the ids chatSplitter and chatInput are looked
        /// up by setupSplitter and by the Enter, paste, focus and value-reading scripts.
        /// </summary>
        private void BuildInputArea(RenderTreeBuilder area)
        {
            area.AddMarkupContent(102, "<div id=\"chatSplitter\" class=\"chat-splitter\"></div>");

            area.OpenElement(103, "div");
            area.AddAttribute(104, "class", "chat-input-container");

            area.OpenComponent<Flex>(105);
            area.AddComponentParameter(106, "Gap", OneOf<FlexGap, string>.FromT1("12"));
            area.AddComponentParameter(107, "Align", OneOf<FlexAlign, string>.FromT0(FlexAlign.End));
            area.AddComponentParameter(108, "Style", "flex: 1; min-height: 0;");
            area.AddAttribute(109, "ChildContent", (RenderFragment)(input =>
            {
                input.OpenElement(110, "div");
                input.AddAttribute(111, "style", "flex: 1; align-self: stretch; position: relative; min-height: 0;");

                input.OpenComponent<TextArea>(112);
                input.AddComponentParameter(113, "Id", "chatInput");
                input.AddComponentParameter(114, "Class", "chat-input");
                input.AddComponentParameter(115, "Placeholder", "输入消息... (Enter 发送，Shift+Enter 换行，Ctrl+V 粘贴文本或文件)");
                // Binding on input rather than change keeps inputText close to the browser value,
                // which matters because Dispose saves inputText as the draft.
                input.AddComponentParameter(116, "BindOnInput", true);
                input.AddComponentParameter(117, "Rows", 3u);
                input.AddComponentParameter(118, "Value", inputText);
                input.AddComponentParameter(119, "ValueChanged", EventCallback.Factory.Create<string>(this, value => inputText = value));
                input.AddComponentParameter(120, "ValueExpression", (Expression<Func<string>>)(() => inputText));
                // Changing this key after a send forces a new TextArea element; OnAfterRenderAsync
                // then reattaches the Enter and paste handlers to the new element.
                input.SetKey(inputVersion);
                input.CloseComponent();

                // The busy tag overlays the text box without disabling it; its CSS sets
                // pointer-events to none so typing and clicking still reach the textarea.
                if (isWorking)
                {
                    input.OpenElement(121, "div");
                    input.AddAttribute(122, "class", "input-busy-tag");
                    input.OpenComponent<Icon>(123);
                    input.AddComponentParameter(124, "Type", IconType.Outline.Loading);
                    input.AddComponentParameter(125, "Style", "font-size: 14px; color: #1890ff;");
                    input.CloseComponent();
                    input.OpenElement(127, "span");
                    input.AddAttribute(128, "style", "color: #1890ff; font-size: 12px; font-weight: 500;");
                    input.AddContent(129, string.IsNullOrEmpty(occupiedReasonText) ? "对话占用中" : occupiedReasonText);
                    input.CloseElement();
                    input.CloseElement();
                }

                input.CloseElement();

                input.OpenComponent<Button>(131);
                input.AddComponentParameter(132, "Type", ButtonType.Primary);
                input.AddComponentParameter(133, "Icon", IconType.Outline.Send);
                // Passing null makes OnSend read the text from the DOM rather than use a value
                // supplied by the Enter handler.
                input.AddComponentParameter(134, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnSend(null)));
                input.AddComponentParameter(135, "Style", "border-radius: 8px; padding: 0 24px; box-shadow: 0 2px 4px rgba(24, 144, 255, 0.2);");
                input.AddAttribute(136, "ChildContent", (RenderFragment)(label => label.AddContent(137, "发送")));
                input.CloseComponent();
            }));
            area.CloseComponent();

            area.CloseElement();
        }

        /// <summary>
        /// Loads the character's messages and saved draft, subscribes to the four service events
        /// that Dispose later unsubscribes from, and starts the occupancy poll without awaiting it.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            messages = ChatMessageService.GetMessages(Character.Name);
            inputText = ChatMessageService.GetDraft(Character.Name);
            ChatMessageService.MessageChanged += OnMessageChanged;
            ChatMessageService.UserMessageSent += OnUserMessageSent;
            ChatMessageService.ChatExceptionThrew += OnChatExceptionThrew;
            ChatMessageService.ChatbotMapUpdated += OnChatbotMapUpdated;
            // MonitorChatActivity is async void, so this call returns at its first await and the
            // loop keeps running in the background until isDisposed is set.
            MonitorChatActivity();
        }

        /// <summary>
        /// Scroll setup runs once; the other setups run after every render because their scripts
        /// either guard against double setup (splitter and paste via data flags) or replace their
        /// previous handler (Enter), and the input element can be recreated by a key change.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JsRuntime.InvokeVoidAsync("setupChatScroll");
                // Created after setupChatScroll and before the checks below, so even the first
                // render wires the Enter and paste handlers.
                dotNetRef = DotNetObjectReference.Create(this);
            }
            await JsRuntime.InvokeVoidAsync("setupSplitter");
            if (dotNetRef is not null)
            {
                await JsRuntime.InvokeVoidAsync("setupChatInputEnter", "chatInput", dotNetRef);
            }
            if (dotNetRef is not null)
            {
                await JsRuntime.InvokeVoidAsync("setupChatInputPaste", "chatInput", dotNetRef);
            }
        }

        /// <summary>
        /// Saves the current text as the draft so it is restored by GetDraft the next time a
        /// component for this character initializes, then detaches from the service and releases
        /// the JS reference so script callbacks stop reaching this instance.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
            ChatMessageService.SetDraft(Character.Name, inputText);
            ChatMessageService.MessageChanged -= OnMessageChanged;
            ChatMessageService.UserMessageSent -= OnUserMessageSent;
            ChatMessageService.ChatExceptionThrew -= OnChatExceptionThrew;
            ChatMessageService.ChatbotMapUpdated -= OnChatbotMapUpdated;
            dotNetRef?.Dispose();
            dotNetRef = null;
        }

        /// <summary>
        /// Service events may arrive from any thread and for any character; only this character's
        /// events re-render, and InvokeAsync moves StateHasChanged onto the renderer's context.
        /// </summary>
        private void OnMessageChanged(string name)
        {
            if (name == Character.Name)
            {
                _ = InvokeAsync(StateHasChanged);
            }
        }

        private void OnUserMessageSent(string name)
        {
            if (name == Character.Name)
            {
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Stores the exception so the next render passes it to ErrorWindowUI.
        /// </summary>
        private void OnChatExceptionThrew(string name, Exception exception)
        {
            if (name == Character.Name)
            {
                chatException = exception;
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// No name filter here: any chatbot map update re-renders this panel.
        /// </summary>
        private void OnChatbotMapUpdated()
        {
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Runs as a UI event handler on the renderer's context, so StateHasChanged is called
        /// directly without InvokeAsync.
        /// </summary>
        private void OnClear()
        {
            ChatMessageService.ClearMessages(Character.Name);
            StateHasChanged();
        }

        /// <summary>
        /// Picks the text to send from, in order, the argument, the textarea's live DOM value, then
        /// the bound inputText if the DOM value is empty. The input is cleared and its key bumped
        /// before the blank check, so a whitespace-only entry is discarded rather than sent. For
        /// example, "  hi\n" is sent as "hi", while "   " just clears the box and refocuses it.
        /// </summary>
        private async Task OnSend(string providedInputText = null)
        {
            var textToSend = providedInputText ?? await JsRuntime.InvokeAsync<string>("getElementValue", "chatInput");
            if (string.IsNullOrEmpty(textToSend))
            {
                textToSend = inputText;
            }
            inputText = string.Empty;
            inputVersion++;

            // Blank text still needs a re-render so the key change above recreates the input, plus
            // a refocus since the old element is gone.
            if (string.IsNullOrWhiteSpace(textToSend))
            {
                await InvokeAsync(StateHasChanged);
                await JsRuntime.InvokeVoidAsync("focusElementById", "chatInput");
                return;
            }

            // The saved draft is emptied right after sending so a stale draft is not restored on
            // the next initialization.
            ChatMessageService.SendMessage(Character.Name, textToSend.Trim());
            ChatMessageService.SetDraft(Character.Name, "");
            await InvokeAsync(StateHasChanged);
            // Forces the message list to the bottom even if the user had scrolled up, since the
            // scroll script otherwise follows new content only when anchored near the bottom.
            await JsRuntime.InvokeVoidAsync("forceScrollBottom");
            await JsRuntime.InvokeVoidAsync("focusElementById", "chatInput");
        }

        /// <summary>
        /// Called from the Enter keydown handler with the textarea's value at key time, which is
        /// passed through so the send does not depend on the binding having caught up.
        /// </summary>
        [JSInvokable]
        public Task OnNativeEnterAsync(string rawInputText)
        {
            return OnSend(rawInputText);
        }

        /// <summary>
        /// Called from the paste script for each pasted image; decodes the base64 payload, writes
        /// it to the temp folder and returns the full path, which the script inserts into the text
        /// box. Any failure, such as malformed base64 or an I/O error, is logged and yields null,
        /// which the script skips. The name combines the local time as HHmmss with a 32-digit GUID,
        /// so two pastes in the same second still get distinct files.
        /// </summary>
        [JSInvokable]
        public Task<string> CreateTempImageAsync(string base64Data, string extension)
        {
            try
            {
                var bytes = Convert.FromBase64String(base64Data);
                var path = System.IO.Path.Combine(
                    BelvirexPath.TempFolderPath,
                    $"pasted_{DateTime.Now:HHmmss}_{Guid.NewGuid():N}.{extension}");
                // CreateDirectory does nothing if the folder already exists, so it is called
                // before every write.
                System.IO.Directory.CreateDirectory(BelvirexPath.TempFolderPath);
                System.IO.File.WriteAllBytes(path, bytes);
                return Task.FromResult<string>(path);
            }
            catch (Exception ex)
            {
                BelvirexLog.LogError(ex);
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Polls the chat bot every 200 ms while the component is alive, reading occupancy inside
        /// the Query callback and re-rendering only when the busy flag or reason text changes. For
        /// markers with reasons "A" and "B", working becomes true and the text "A | B"; with no
        /// markers and no occupancy flags set, it becomes false and empty. Any exception is logged
        /// and ends the loop for good.
        /// </summary>
        private async void MonitorChatActivity()
        {
            try
            {
                while (!isDisposed)
                {
                    if (ChatActivity is not null)
                    {
                        // The chat activity is re-read on each pass, so a parameter change to
                        // ChatActivity is picked up on the next poll.
                        var chatBot = ChatActivity.ChatBot;
                        // Starts from the current values so that, if the Query callback is not
                        // invoked, the comparison below sees no change.
                        var working = isWorking;
                        var occupiedReason = occupiedReasonText;
                        chatBot.ResourceOccupiedReason.Query(list =>
                        {
                            working = chatBot.IsChatOccupied
                                   || chatBot.IsChatHistoryOccupied
                                   || list.Count != 0;
                            occupiedReason = string.Join(" | ", list.Select(marker => marker.Reason));
                        });

                        if (working != isWorking || occupiedReasonText != occupiedReason)
                        {
                            isWorking = working;
                            occupiedReasonText = occupiedReason;
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    // The delay runs even when there is no chat activity, so the loop keeps
                    // checking for one every 200 ms.
                    await Task.Delay(200);
                }
            }
            catch (Exception ex)
            {
                BelvirexLog.LogError(ex);
            }
        }

        /// <summary>
        /// Styles for the bubbles, reasoning block, splitter and busy tag; the class names here
        /// must match those assigned in the builder methods above.
        /// </summary>
        private const string ChatStyleMarkup = "<style>\r\n    .chat-input-container {\r\n        flex: 1 1 auto;\r\n        display: flex;\r\n        flex-direction: column;\r\n        padding: 12px 24px;\r\n        background: #fff;\r\n        border-top: 1px solid #f0f0f0;\r\n        box-shadow: 0 -2px 10px rgba(0, 0, 0, 0.02);\r\n        min-height: 100px;\r\n    }\r\n\r\n    .chat-input {\r\n        height: 100% !important;\r\n        border-radius: 12px;\r\n        padding: 12px 16px;\r\n        font-size: 14px;\r\n        line-height: 1.6;\r\n        min-height: 60px;\r\n        background: #fcfcfc;\r\n        resize: none;\r\n    }\r\n\r\n    .chat-input:hover,\r\n    .chat-input:focus {\r\n        background: #fff;\r\n    }\r\n\r\n    .chat-splitter {\r\n        height: 5px;\r\n        cursor: row-resize;\r\n        background: transparent;\r\n        position: relative;\r\n        flex-shrink: 0;\r\n        z-index: 10;\r\n    }\r\n\r\n    .chat-splitter::before {\r\n        content: '';\r\n        position: absolute;\r\n        left: 50%;\r\n        top: 2px;\r\n        transform: translateX(-50%);\r\n        width: 40px;\r\n        height: 2px;\r\n        background: #d9d9d9;\r\n        border-radius: 2px;\r\n        transition: background 0.2s;\r\n    }\r\n\r\n    .chat-splitter:hover::before {\r\n        background: #40a9ff;\r\n    }\r\n\r\n    .chat-splitter:active::before {\r\n        background: #1890ff;\r\n    }\r\n\r\n    .input-busy-tag {\r\n        position: absolute;\r\n        bottom: 8px;\r\n        right: 12px;\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 6px;\r\n        padding: 2px 10px;\r\n        background: rgba(24, 144, 255, 0.05);\r\n        border: 1px solid rgba(24, 144, 255, 0.2);\r\n        border-radius: 20px;\r\n        z-index: 10;\r\n        pointer-events: none;\r\n        animation: pulse-tag 2s infinite;\r\n    }\r\n\r\n    @keyframes pulse-tag {\r\n        0% {\r\n            opacity: 0.6;\r\n        }\r\n        50% {\r\n            opacity: 1;\r\n        }\r\n        100% {\r\n            opacity: 0.6;\r\n        }\r\n    }\r\n\r\n    .chat-bubble {\r\n        max-width: 80%;\r\n        padding: 8px 16px;\r\n        border-radius: 12px;\r\n        position: relative;\r\n    }\r\n\r\n    .chat-bubble-user {\r\n        background: #95ec69; /* 经典的清新绿 */\r\n        color: #000;\r\n        border-bottom-right-radius: 2px;\r\n    }\r\n\r\n    .chat-bubble-ai {\r\n        background: #ffffff;\r\n        border: 1px solid #f0f0f0;\r\n        color: rgba(0, 0, 0, 0.85);\r\n        border-bottom-left-radius: 2px;\r\n    }\r\n\r\n    .chat-reasoning {\r\n        margin-bottom: 12px;\r\n        padding: 8px 12px;\r\n        background: rgba(0, 0, 0, 0.03);\r\n        border-left: 3px solid #d9d9d9;\r\n        border-radius: 4px;\r\n        font-size: 13px;\r\n    }\r\n\r\n    .chat-reasoning-title {\r\n        color: rgba(0, 0, 0, 0.45);\r\n        font-weight: 500;\r\n        margin-bottom: 4px;\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 4px;\r\n        cursor: pointer;\r\n        list-style: none;\r\n    }\r\n\r\n    .chat-reasoning-title::-webkit-details-marker {\r\n        display: none;\r\n    }\r\n\r\n    .chat-reasoning:not([open]) .chat-reasoning-title {\r\n        margin-bottom: 0;\r\n    }\r\n\r\n    .chat-reasoning .chat-reasoning-title::after {\r\n        content: \" ▼\";\r\n        font-size: 11px;\r\n        color: rgba(0, 0, 0, 0.35);\r\n    }\r\n\r\n    .chat-reasoning:not([open]) .chat-reasoning-title::after {\r\n        content: \" ▶\";\r\n    }\r\n\r\n    .chat-reasoning-content {\r\n        color: rgba(0, 0, 0, 0.65);\r\n        white-space: pre-wrap;\r\n        font-style: italic;\r\n    }\r\n\r\n    .chat-reasoning-reason {\r\n        color: #1890ff;\r\n        background: rgba(24, 144, 255, 0.06);\r\n        border: 1px solid rgba(24, 144, 255, 0.2);\r\n        border-radius: 4px;\r\n        padding: 4px 8px;\r\n        margin-bottom: 8px;\r\n        font-size: 12px;\r\n        display: flex;\r\n        align-items: center;\r\n    }\r\n</style>\r\n\r\n";

        /// <summary>
        /// Browser-side helpers called by name through IJSRuntime: scroll anchoring that follows
        /// new content only when the user is within 50 px of the bottom, splitter dragging that
        /// clamps the message area between 100 px and the container height minus the splitter and
        /// 100 px (a 600 px container with a 5 px splitter caps it at 495 px), Enter-to-send that
        /// ignores Shift and IME composition, and paste handling that prefers real file paths, then
        /// image data saved through CreateTempImageAsync with the extension taken from the MIME
        /// subtype minus non-word characters, then plain text.
        /// </summary>
        private const string ChatScriptMarkup = "<script type=\"text/javascript\">\r\n    window.setupChatScroll = () => {\r\n        const element = document.getElementById(\"messageArea\");\r\n        if (!element || element.dataset.scrollSetup) return;\r\n        element.dataset.scrollSetup = \"true\";\r\n\r\n        // 只有用户主动滚动意图（滚轮/拖动滚动条/触摸）才会更新锚定状态，\r\n        // 内容新增(流式输出等)永远不会改变用户当前的阅读位置\r\n        let isAtBottom = true;\r\n\r\n        const updateAnchor = () => {\r\n            isAtBottom = element.scrollHeight - element.scrollTop - element.clientHeight < 50;\r\n        };\r\n\r\n        element.addEventListener('wheel', () => {\r\n            requestAnimationFrame(updateAnchor);\r\n        }, {passive: true});\r\n\r\n        element.addEventListener('pointerdown', (e) => {\r\n            // 滚动条拖拽：pointermove时持续更新\r\n            const onMove = () => requestAnimationFrame(updateAnchor);\r\n            const onUp = () => {\r\n                document.removeEventListener('pointermove', onMove);\r\n                document.removeEventListener('pointerup', onUp);\r\n            };\r\n            if (e.offsetX > element.clientWidth) { // 命中滚动条区域\r\n                document.addEventListener('pointermove', onMove);\r\n                document.addEventListener('pointerup', onUp);\r\n            } else {\r\n                requestAnimationFrame(updateAnchor);\r\n            }\r\n        });\r\n\r\n        element.addEventListener('touchmove', () => {\r\n            requestAnimationFrame(updateAnchor);\r\n        }, {passive: true});\r\n\r\n        const observer = new MutationObserver(() => {\r\n            if (isAtBottom) {\r\n                element.scrollTop = element.scrollHeight;\r\n                // 补偿性滚动\r\n                setTimeout(() => {\r\n                    if (isAtBottom) element.scrollTop = element.scrollHeight;\r\n                }, 10);\r\n            }\r\n        });\r\n        observer.observe(element, {childList: true, subtree: true, characterData: true});\r\n\r\n        // 页面重新可见时回到上次位置：底部锚定则去底部，否则保持原位\r\n        const visibilityObserver = new IntersectionObserver((entries) => {\r\n            if (entries[0].isIntersecting) {\r\n                setTimeout(() => {\r\n                    if (isAtBottom) element.scrollTop = element.scrollHeight;\r\n                }, 10);\r\n            }\r\n        });\r\n        visibilityObserver.observe(element);\r\n    }\r\n\r\n    window.forceScrollBottom = () => {\r\n        const element = document.getElementById(\"messageArea\");\r\n        if (element) {\r\n            setTimeout(() => {\r\n                element.scrollTop = element.scrollHeight;\r\n            }, 10);\r\n        }\r\n    }\r\n\r\n    window.setupSplitter = () => {\r\n        const splitter = document.getElementById('chatSplitter');\r\n        if (!splitter || splitter.dataset.setup) return;\r\n        splitter.dataset.setup = 'true';\r\n        const container = splitter.parentElement;\r\n        const messageArea = document.getElementById('messageArea');\r\n        if (!container || !messageArea) return;\r\n\r\n        let isDragging = false;\r\n\r\n        const MIN_MSG = 100;\r\n        const MIN_INPUT = 100;\r\n\r\n        splitter.addEventListener('mousedown', (e) => {\r\n            isDragging = true;\r\n            document.body.style.cursor = 'row-resize';\r\n            document.body.style.userSelect = 'none';\r\n\r\n            const startY = e.clientY;\r\n            const startHeight = messageArea.offsetHeight;\r\n            const maxMsg = container.clientHeight - splitter.offsetHeight - MIN_INPUT;\r\n\r\n            const onMove = (e) => {\r\n                if (!isDragging) return;\r\n                const newHeight = Math.min(maxMsg, Math.max(MIN_MSG, startHeight + e.clientY - startY));\r\n                messageArea.style.flex = 'none';\r\n                messageArea.style.height = newHeight + 'px';\r\n            };\r\n\r\n            const onUp = () => {\r\n                isDragging = false;\r\n                document.body.style.cursor = '';\r\n                document.body.style.userSelect = '';\r\n                document.removeEventListener('mousemove', onMove);\r\n                document.removeEventListener('mouseup', onUp);\r\n            };\r\n\r\n            document.addEventListener('mousemove', onMove);\r\n            document.addEventListener('mouseup', onUp);\r\n        });\r\n    };\r\n\r\n    window.insertTextAtCursor = (elementId, text) => {\r\n        const el = document.getElementById(elementId);\r\n        if (!el) return;\r\n        const start = el.selectionStart;\r\n        const end = el.selectionEnd;\r\n        const val = el.value;\r\n        el.value = val.substring(0, start) + text + val.substring(end);\r\n        el.selectionStart = el.selectionEnd = start + text.length;\r\n        el.focus();\r\n        el.dispatchEvent(new Event('input', {bubbles: true}));\r\n    };\r\n\r\n    window.getElementValue = (elementId) => {\r\n        const el = document.getElementById(elementId);\r\n        return el?.value ?? \"\";\r\n    };\r\n\r\n    window.setupChatInputEnter = (elementId, dotNetRef) => {\r\n        const el = document.getElementById(elementId);\r\n        if (!el) return;\r\n\r\n        if (el._chatEnterHandler) {\r\n            el.removeEventListener('keydown', el._chatEnterHandler);\r\n        }\r\n\r\n        el._chatEnterHandler = (event) => {\r\n            const shouldSend = event.key === 'Enter' && !event.shiftKey && !event.isComposing;\r\n            if (!shouldSend) return;\r\n\r\n            event.preventDefault();\r\n            event.stopPropagation();\r\n            dotNetRef.invokeMethodAsync('OnNativeEnterAsync', el.value);\r\n        };\r\n\r\n        el.addEventListener('keydown', el._chatEnterHandler);\r\n    };\r\n\r\n    window.setupChatInputPaste = (elementId, dotNetRef) => {\r\n        const el = document.getElementById(elementId);\r\n        if (!el || el._pasteHandlerSetup) return;\r\n        el._pasteHandlerSetup = true;\r\n\r\n        const readAsBase64 = (file) => new Promise((resolve, reject) => {\r\n            const reader = new FileReader();\r\n            reader.onload = () => resolve(reader.result.split(',')[1]);\r\n            reader.onerror = reject;\r\n            reader.readAsDataURL(file);\r\n        });\r\n\r\n        const handleImageItems = async (imageItems) => {\r\n            const paths = [];\r\n            for (const item of imageItems) {\r\n                const file = item.getAsFile();\r\n                if (!file) continue;\r\n                try {\r\n                    const base64 = await readAsBase64(file);\r\n                    const ext = (item.type.split('/')[1] || 'png').replace(/[^\\w]/g, '');\r\n                    const path = dotNetRef ? await dotNetRef.invokeMethodAsync('CreateTempImageAsync', base64, ext) : null;\r\n                    if (path) paths.push(path);\r\n                } catch (e) {\r\n                    console.error('粘贴图片失败:', e);\r\n                }\r\n            }\r\n            if (paths.length > 0) {\r\n                window.insertTextAtCursor(elementId, paths.join('\\n'));\r\n            }\r\n        };\r\n\r\n        el.addEventListener('paste', (event) => {\r\n            event.preventDefault();\r\n            const clipboardData = event.clipboardData;\r\n            if (!clipboardData) return;\r\n\r\n            // 1. 粘贴的是文件（带真实路径），直接插入路径\r\n            const files = clipboardData.files;\r\n            if (files && files.length > 0) {\r\n                const paths = Array.from(files).map(f => f.path).filter(p => p);\r\n                if (paths.length > 0) {\r\n                    window.insertTextAtCursor(elementId, paths.join('\\n'));\r\n                    return;\r\n                }\r\n            }\r\n\r\n            // 2. 粘贴的是图片数据，写入临时文件后插入路径\r\n            const imageItems = clipboardData.items\r\n                ? Array.from(clipboardData.items).filter(i => i.kind === 'file' && i.type.startsWith('image/'))\r\n                : [];\r\n            if (imageItems.length > 0) {\r\n                handleImageItems(imageItems);\r\n                return;\r\n            }\r\n\r\n            // 3. 纯文本\r\n            const text = clipboardData.getData('text') ?? '';\r\n            if (text) {\r\n                window.insertTextAtCursor(elementId, text);\r\n            }\r\n        });\r\n    };\r\n\r\n    window.focusElementById = (elementId) => {\r\n        requestAnimationFrame(() => {\r\n            const el = document.getElementById(elementId);\r\n            if (!el) return;\r\n\r\n            el.focus({preventScroll: true});\r\n            if (typeof el.setSelectionRange === 'function') {\r\n                const position = el.value?.length ?? 0;\r\n                el.setSelectionRange(position, position);\r\n            }\r\n        });\r\n    };\r\n</script>";
    }
}
