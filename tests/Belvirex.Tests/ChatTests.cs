/*
 * bUnit tests for activation and chat that talk to FakeModel, an HTTP listener that answers in the
 * OpenAI streaming format. Three module types write their creation and disposal to the static Log
 * queue, so tests can check launch order, configuration and reverse disposal. BrokenModule throws
 * from its constructor to make an activation fail. CreateContext points the LLM settings at the
 * fake endpoint and registers the modules, NewCharacter saves a uniquely named character, and
 * Cleanup stops and deletes it. Until polls for up to ten seconds wherever the work runs on the
 * thread pool.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using AntDesign;
using Belvirex.Components.Overlay;
using Belvirex.Components.Pages.CharacterWorkspacePage;
using Belvirex.Components.Pages.WelcomePage;
using Belvirex.Components.Services;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel.ChatCompletion;
using Newtonsoft.Json.Linq;

namespace Belvirex.Tests;

/// <summary>
/// LateModule's configuration; its default Greeting differs from the per-character value the
/// activation test sets.
/// </summary>
public class ChatTestConfig
{
    public string Greeting { get; set; } = "默认";
}

[Module(Name = "后启动", LaunchOrder = 2)]
public sealed class LateModule : IConfigurable<ChatTestConfig>, IDisposable
{
    /// <summary>
    /// The constructor and Dispose write to the shared Log, which CreateContext clears.
    /// </summary>
    public LateModule() => ChatTests.Log.Enqueue("create late");
    /// <summary>
    /// Set by the activation through IConfigurable; null until then.
    /// </summary>
    public object Configuration { get; set; } = null!;
    public void Dispose() => ChatTests.Log.Enqueue("dispose late");
}

[Module(Name = "先启动", LaunchOrder = 1)]
public sealed class EarlyModule(StorageSystem storage) : IAsyncDisposable
{
    /// <summary>
    /// Exposes the constructor argument so a test can check it came from the context's services.
    /// </summary>
    public StorageSystem Storage { get; } = storage;
    public ValueTask DisposeAsync()
    {
        ChatTests.Log.Enqueue("dispose early");
        return ValueTask.CompletedTask;
    }
}

[Module(Name = "坏模块", LaunchOrder = 3)]
public sealed class BrokenModule
{
    /// <summary>
    /// Always throws, so the activation reaches its catch after the earlier modules were made.
    /// </summary>
    public BrokenModule() => throw new InvalidOperationException("模块坏了");
}

/// <summary>
/// An OpenAI-compatible endpoint on 127.0.0.1: streams, for the last user message,
/// a reasoning piece, then (once Gate is open) the message echoed.
/// </summary>
public sealed class FakeModel : IDisposable
{
    private readonly HttpListener listener = new();
    public string Endpoint { get; }
    public ConcurrentQueue<JObject> Requests { get; } = new();
    /// <summary>
    /// A reply holds after its reasoning piece until this completes; a test swaps in a new,
    /// uncompleted source to keep a reply running.
    /// </summary>
    public TaskCompletionSource Gate { get; set; } = new();

    public FakeModel()
    {
        // Completed at once, so replies do not wait unless a test installs a new Gate.
        Gate.SetResult();
        Endpoint = TestHost.StartOnLoopback(listener) + "v1";
        // The accept loop runs until Dispose closes the listener. Each request is handled on its
        // own task, so a held reply does not block the next request.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var response = context.Response;
            // Every request body is kept in Requests, so tests can check which messages the chat
            // sent.
            var request = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            Requests.Enqueue(request);
            // The echo uses the last user message, which includes any tag prefix the board added.
            var last = (string)request["messages"]!.Last(m => (string)m["role"]! == "user")["content"]!;
            response.ContentType = "text/event-stream";
            // Reasoning is sent before the Gate wait, so a test can observe a reply that has
            // reasoning but no content yet.
            await Send(response, new JObject { ["reasoning_content"] = "思考:" + last });
            await Gate.Task;
            await Send(response, new JObject { ["content"] = "回声:" + last });
            // The [DONE] event ends the stream, as in the OpenAI streaming format.
            await response.OutputStream.WriteAsync("data: [DONE]\n\n"u8.ToArray());
            response.Close();
        }
        catch (Exception)
        {
            // the client went away
        }
    }

    private static async Task Send(HttpListenerResponse response, JObject delta)
    {
        // Wraps a delta in a chat.completion.chunk object and writes it as one server-sent event,
        // flushed so the client sees it before the next piece.
        var chunk = new JObject { ["id"] = "c", ["object"] = "chat.completion.chunk", ["created"] = 1, ["model"] = "m1", ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta }) };
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"data: {chunk.ToString(Newtonsoft.Json.Formatting.None)}\n\n"));
        await response.OutputStream.FlushAsync();
    }

    public void Dispose()
    {
        // Releasing the Gate lets held handlers finish before the listener closes.
        Gate.TrySetResult();
        listener.Close();
    }
}

public class ChatTests
{
    /// <summary>
    /// Static because the module constructors have no other way to reach the test; it is cleared by
    /// CreateContext.
    /// </summary>
    public static readonly ConcurrentQueue<string> Log = new();

    /// <summary>
    /// A context whose model setting points at the in-test endpoint, with the test modules known.
    /// </summary>
    private static BunitContext CreateContext(FakeModel model)
    {
        var context = TestHost.CreateContext();
        context.Services.GetRequiredService<StorageSystem>()
            .SetObject(LlmSettings.StorageKey, new LlmSettings { Endpoint = model.Endpoint, ApiKey = "k", ModelId = "m1" });
        // Wait() blocks because CreateContext is synchronous.
        context.Services.GetRequiredService<ModuleSystem>().AddModules([typeof(LateModule), typeof(EarlyModule), typeof(BrokenModule)]).Wait();
        Log.Clear();
        return context;
    }

    private static Character NewCharacter(BunitContext context, params Type[] modules)
    {
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        // An eight-character Guid suffix keeps the names unique across tests.
        var character = characters.CreateCharacter("聊天" + Guid.NewGuid().ToString("N")[..8]);
        character.Prompt = "你是测试角色";
        // Modules are stored as the ids that ModuleSystem.GetModuleID gives.
        character.Modules = [.. modules.Select(ModuleSystem.GetModuleID)];
        characters.SaveCharacter(character);
        return character;
    }

    private static async Task Cleanup(BunitContext context, Character character)
    {
        // Deactivate returns a completed task for a character that is not running, so the cleanup
        // works either way.
        await context.Services.GetRequiredService<ChatActivitySystem>().Deactivate(character);
        context.Services.GetRequiredService<CharacterSystem>().DeleteCharacter(character);
    }

    /// <summary>
    /// AntDesign's inputs bind on input after a debounce, or at once on change.
    /// </summary>
    private static void Type(AngleSharp.Dom.IElement input, string value)
    {
        input.Input(value);
        input.Change(value);
    }

    /// <summary>
    /// Polls every 50 ms for up to 200 tries, then asserts once more so that a timeout fails the
    /// test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task LlmStepNeedsEndpointAndKey_AndSavesOnNext()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var storage = context.Services.GetRequiredService<StorageSystem>();
        // Replaces the settings from CreateContext with empty ones, so the form starts blank.
        storage.SetObject(LlmSettings.StorageKey, new LlmSettings());
        var advanced = false;
        var step = context.Render<LlmConfig>(ps => ps.Add(p => p.OnNextStep, EventCallback.Factory.Create(this, () => advanced = true)));
        var next = () => step.FindAll("button").Single(b => b.TextContent.Contains("下一步"));
        // Next is disabled with neither endpoint nor key, stays disabled with only an endpoint,
        // and is enabled once both are set.
        Assert.True(next().HasAttribute("disabled"));

        // The spaces around the endpoint check that Save trims it.
        Type(step.FindAll("input")[0], " " + model.Endpoint + " ");
        Assert.True(next().HasAttribute("disabled"));
        Type(step.FindAll("input")[1], "k");
        Assert.False(next().HasAttribute("disabled"));

        Type(step.FindAll("input")[2], "m2");
        next().Click();

        // The callback runs asynchronously after the click, so it is polled.
        await Until(() => advanced);
        var saved = storage.GetObject(LlmSettings.StorageKey, new LlmSettings());
        // The saved values are trimmed, and the new model id has replaced "m1".
        Assert.Equal((model.Endpoint, "k", "m2"), (saved.Endpoint, saved.ApiKey, saved.ModelId));
    }

    [Fact]
    public async Task ActivationStartsModulesInLaunchOrderWithConfiguration_StopDisposesThemInReverse()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var character = NewCharacter(context, typeof(LateModule), typeof(EarlyModule));
        // An unknown module id must be skipped with a warning instead of failing the activation.
        character.Modules.Add("No.Such.Module");
        context.Services.GetRequiredService<ConfigurationSystem>()
            .SetConfiguration(typeof(LateModule), new ChatTestConfig { Greeting = "角色自己的" }, character.StorageKey);
        var events = new List<string>();
        system.Activating += c => events.Add("activating");
        system.ActivatingProcess += (c, p) => events.Add($"{p.Progress:0.##}");
        system.Activated += a => events.Add("activated");
        system.Deactivating += a => events.Add("deactivating");
        system.Deactivated += a => events.Add("deactivated");
        // The overlay follows the activation events; it must show no failure.
        var overlay = context.Render<CharacterLoadingOverlay>();
        try
        {
            await system.Activate(character);

            var activity = system.GetChatActivity(character)!;
            // EarlyModule has the lower LaunchOrder, so it comes first although it is listed
            // second.
            Assert.Equal([typeof(EarlyModule), typeof(LateModule)], activity.Container.Instances.Select(i => i.GetType()));
            Assert.Same(context.Services.GetRequiredService<StorageSystem>(), ((EarlyModule)activity.Container.Instances.First()).Storage);
            Assert.Equal("角色自己的", ((ChatTestConfig)((LateModule)activity.Container.Instances.Last()).Configuration).Greeting);
            // Two modules give Count + 1 = 3 steps: 0, 1/3 and 2/3 before the chat, then 1.
            Assert.Equal(["activating", "0", "0.33", "0.67", "1", "activated"], events);
            // A new chat history holds only the system prompt.
            Assert.Equal(AuthorRole.System, activity.ChatBot.ChatHistory.Single().Role);
            overlay.WaitForAssertion(() => Assert.DoesNotContain("角色激活失败", overlay.Markup));

            await system.Deactivate(character);
            Assert.False(system.IsActivated(character));
            // Only LateModule logs on creation; disposal runs in reverse, late before early.
            Assert.Equal(["create late", "dispose late", "dispose early"], Log);
            Assert.Equal(["deactivating", "deactivated"], events[^2..]);
        }
        finally
        {
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task FailedActivationDisposesWhatWasMadeAndShowsTheError()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var storage = context.Services.GetRequiredService<StorageSystem>();
        var broken = NewCharacter(context, typeof(LateModule), typeof(EarlyModule), typeof(BrokenModule));
        var unconfigured = NewCharacter(context, typeof(EarlyModule));
        var failures = new List<string>();
        // Uses the inner exception's message when there is one, so a wrapped module error still
        // matches.
        system.ActivationFailed += (c, e) => failures.Add(e.InnerException?.Message ?? e.Message);
        var overlay = context.Render<CharacterLoadingOverlay>();
        try
        {
            await system.Activate(broken);
            Assert.False(system.IsActivated(broken));
            // LateModule and EarlyModule were made before BrokenModule threw, and they are
            // disposed in reverse.
            Assert.Equal(["create late", "dispose late", "dispose early"], Log);
            overlay.WaitForAssertion(() => Assert.Contains("模块坏了", overlay.Markup));

            // Without a model the chat cannot start, and the modules made so far are freed again.
            storage.SetObject(LlmSettings.StorageKey, new LlmSettings { Endpoint = model.Endpoint, ApiKey = "k" });
            Log.Clear();
            await system.Activate(unconfigured);
            Assert.False(system.IsActivated(unconfigured));
            // Only EarlyModule was made, and it is freed when the chat cannot start because the
            // settings have no model id.
            Assert.Equal(["dispose early"], Log);
            // failures[1] holds the second activation's error.
            Assert.Contains("尚未配置大模型", failures[1]);
        }
        finally
        {
            await Cleanup(context, broken);
            await Cleanup(context, unconfigured);
        }
    }

    [Fact]
    public async Task ChatBoardSendsTrimmedPrefixedText_StreamsReasoningAndReply_SkipsBlank_ClearsAndKeepsDraft()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var service = context.Services.GetRequiredService<ChatMessageService>();
        var character = NewCharacter(context);
        try
        {
            await system.Activate(character);
            // The tag is put before what the model receives, but not shown in the board's user
            // bubble.
            service.MessageTag = "标签:";
            var board = context.Render<ChatWindowUI>(ps => ps.Add(p => p.Character, character).Add(p => p.ChatActivity, system.GetChatActivity(character)));
            var send = () => board.FindAll("button").Single(b => b.TextContent.Contains("发送")).ClickAsync(new());

            // The send button reads the live textarea through JS, as in the browser.
            var typed = context.JSInterop.Setup<string>("getElementValue", "chatInput");
            // Whitespace-only input sends nothing.
            typed.SetResult("  \n ");
            await send();
            Assert.Empty(service.GetMessages(character.Name)!);

            // Leading and trailing whitespace is trimmed while the inner line breaks stay, and the
            // model sees the tag line first.
            typed.SetResult("\n你好\n世界 \n");
            await send();
            board.WaitForAssertion(() => Assert.Contains("回声:标签:\n你好\n世界", board.Markup), TimeSpan.FromSeconds(10));
            Assert.Contains("思考:标签:\n你好\n世界", board.Find(".chat-reasoning-content").TextContent);
            Assert.Equal("你好\n世界", board.Find(".chat-bubble-user").TextContent.Trim());
            // There is only one request, so the blank send never reached the model.
            var request = Assert.Single(model.Requests);
            Assert.Equal(["system", "user"], request["messages"]!.Select(m => (string)m["role"]!));
            // The system message is the character's prompt.
            Assert.Equal("你是测试角色", (string)request["messages"]![0]!["content"]!);

            await board.FindAll("button").Single(b => b.TextContent.Contains("清理对话日志")).ClickAsync(new());
            Assert.Empty(service.GetMessages(character.Name)!);

            // The TextArea hands typed text on after its debounce.
            Type(board.Find("#chatInput"), "没发出的草稿");
            await Task.Delay(600);
            // Disposing the board after the debounce must leave the draft in the service.
            board.Instance.Dispose();
            Assert.Equal("没发出的草稿", service.GetDraft(character.Name));
        }
        finally
        {
            // MessageTag is stored, so it is reset to the default for other tests.
            service.MessageTag = new ChatSettings().UserTag;
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task BoardKeepsAtMostMaxMessages_AndSettingsPersist()
    {
        using var model = new FakeModel();
        using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var service = context.Services.GetRequiredService<ChatMessageService>();
        var character = NewCharacter(context);
        try
        {
            await system.Activate(character);
            // Six exchanges make 12 messages. With a limit of 10, the sixth user message pushes
            // out "第1" and its placeholder pushes out the first reply, so "第2" is first.
            service.MaxMessageCount = 10;
            service.ShowReasoning = false;
            for (var i = 1; i <= 6; i++)
            {
                service.SendMessage(character.Name, "第" + i);
                // Waits for each reply to finish before the next send so exchanges do not overlap;
                // the echo includes the default message tag.
                await Until(() => service.GetMessages(character.Name)!.Any(m => m.Content == "回声:消息来源:[ChatWindow]\n第" + i && !m.IsInputting));
            }
            var messages = service.GetMessages(character.Name)!;
            Assert.Equal(10, messages.Count);
            Assert.Equal("第2", messages[0].Content);

            // A new context reads the settings that the setters saved.
            using var restarted = TestHost.CreateContext();
            var reloaded = restarted.Services.GetRequiredService<ChatMessageService>();
            Assert.Equal((10, false), (reloaded.MaxMessageCount, reloaded.ShowReasoning));
        }
        finally
        {
            // Both settings are stored, so they are reset for other tests.
            service.MaxMessageCount = new ChatSettings().MaxMessageCount;
            service.ShowReasoning = true;
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task StopWaitsForTheRunningReply_UnlessInterrupted()
    {
        using var model = new FakeModel();
        using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var service = context.Services.GetRequiredService<ChatMessageService>();
        var character = NewCharacter(context);
        var errors = new List<Exception>();
        service.ChatExceptionThrew += (_, e) => errors.Add(e);
        try
        {
            // Runs twice on one character: first the reply is let finish, then it is interrupted.
            foreach (var interrupt in new[] { false, true })
            {
                await system.Activate(character);
                var bot = system.GetChatActivity(character)!.ChatBot;
                // A new, uncompleted Gate holds the reply after its reasoning piece.
                model.Gate = new TaskCompletionSource();
                service.SendMessage(character.Name, "慢慢说");
                // The last message, not any: the first turn's reply is still inputting for a moment after its stop ended.
                await Until(() => service.GetMessages(character.Name)!.Last() is { Reasoning: not null, IsInputting: true });
                Assert.True(bot.IsChatOccupied);

                // Deactivate must wait for the running reply, and the character stays activated
                // meanwhile.
                var stop = system.Deactivate(character);
                await Task.Delay(300);
                Assert.False(stop.IsCompleted);
                Assert.True(system.IsActivated(character));
                // Either the user's break token or opening the Gate lets the reply end.
                if (interrupt)
                    bot.ChatBreakTokenSource.Cancel();
                else
                    model.Gate.SetResult();
                await stop.WaitAsync(TimeSpan.FromSeconds(10));

                Assert.False(system.IsActivated(character));
                // An interrupted turn leaves the user message last in the history; a finished turn
                // adds the assistant reply.
                Assert.Equal(interrupt ? AuthorRole.User : AuthorRole.Assistant, bot.ChatHistory.Last().Role);
                // After a normal stop the ChatBot refuses new chats.
                if (!interrupt)
                    await Assert.ThrowsAsync<InvalidOperationException>(async () => { await foreach (var _ in bot.ChatAsync("停了")) { } });
            }
            // An interruption is not reported as an error.
            Assert.Empty(errors);
        }
        finally
        {
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task ContextTabFiltersEditsAndDeletes_ReplyWaitsForTheEdit_HistoryReloadsAfterRestart()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var service = context.Services.GetRequiredService<ChatMessageService>();
        var character = NewCharacter(context);
        try
        {
            await system.Activate(character);
            var bot = system.GetChatActivity(character)!.ChatBot;
            service.SendMessage(character.Name, "一");
            // The system prompt, the user message and the reply make three history entries.
            await Until(() => bot.ChatHistory.Count == 3 && !bot.IsChatOccupied);
            var tab = context.Render<ChatHistoryUI>(ps => ps.Add(p => p.ChatActivity, system.GetChatActivity(character)));
            tab.WaitForAssertion(() => Assert.Equal(3, tab.FindAll(".ant-list-item").Count));
            // The filter shows one entry for prompts and two for dialogue.
            await tab.FindAll("label").Single(l => l.TextContent.Contains("提示")).ClickAsync(new());
            Assert.Single(tab.FindAll(".ant-list-item"));
            await tab.FindAll("label").Single(l => l.TextContent.Contains("对话")).ClickAsync(new());
            Assert.Equal(2, tab.FindAll(".ant-list-item").Count);
            tab.FindAll("label").Single(l => l.TextContent.Contains("全部")).Click();

            // Opens the editor on the second entry, the first user message, which marks the
            // history as occupied.
            tab.FindAll(".ant-list-item")[1].QuerySelector("button")!.Click();
            await Until(() => bot.IsChatHistoryOccupied);
            tab.WaitForAssertion(() => Assert.True(tab.FindAll(".ant-list-item button").All(b => b.HasAttribute("disabled"))));
            // A message sent while the editor is open must wait, so the model still has only the
            // first request.
            service.SendMessage(character.Name, "二");
            await Task.Delay(400);
            Assert.Single(model.Requests);
            tab.Find(".ant-modal textarea").Change("改过的一");
            tab.FindAll(".ant-modal button").Single(b => b.TextContent.Contains("保存")).Click();
            await Until(() => bot.ChatHistory.Count == 5 && !bot.IsChatOccupied);
            // The held request goes out after the save and carries the edited text.
            Assert.Equal("改过的一", (string)model.Requests.Last()["messages"]![1]!["content"]!);

            tab.WaitForAssertion(() => Assert.Equal(5, tab.FindAll(".ant-list-item").Count));
            var occupiedWhenEdited = new List<bool>();
            bot.ChatHistoryEdited += () => occupiedWhenEdited.Add(bot.IsChatHistoryOccupied);
            // Deletes the fifth entry, the last reply; ChatHistoryEdited must fire once the
            // history is no longer occupied.
            tab.FindAll(".ant-list-item")[4].QuerySelectorAll("button")[1].Click();
            tab.WaitForElement(".ant-popover button.ant-btn-primary").Click();
            await Until(() => bot.ChatHistory.Count == 4);
            Assert.Equal([false], occupiedWhenEdited);
            tab.WaitForAssertion(() => Assert.Equal(4, tab.FindAll(".ant-list-item").Count));

            await system.Deactivate(character);
            // The next start takes the system prompt from the character and reloads the saved
            // history.
            character.Prompt = "新的设定";
            await system.Activate(character);
            var history = system.GetChatActivity(character)!.ChatBot.ChatHistory;
            // The new prompt comes first, then the edited message, the first reply, and the second
            // user message without its deleted reply.
            Assert.Equal(["新的设定", "改过的一", "回声:消息来源:[ChatWindow]\n一", "消息来源:[ChatWindow]\n二"], history.Select(m => m.Content));
        }
        finally
        {
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task AutoActivateOverlayStartsMarkedCharactersAtOnce()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var character = NewCharacter(context);
        character.AutoActivate = true;
        // AutoActivate must be saved for the overlay to list the character.
        context.Services.GetRequiredService<CharacterSystem>().SaveCharacter(character);
        try
        {
            var overlay = context.Render<AutoActivateOverlay>();
            Assert.Contains(character.Name, overlay.Markup);
            overlay.FindAll("button").Single(b => b.TextContent.Contains("立即启动")).Click();
            await Until(() => system.IsActivated(character));
        }
        finally
        {
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task WorkspaceActivateButtonStartsTheCharacter_AndTurnsIntoStopWhichStopsIt()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var character = NewCharacter(context);
        try
        {
            var page = context.Render<CharacterWorkspacePage>(p => p.Add(c => c.Name, character.Name));
            var buttons = () => page.FindAll("button").Select(b => b.TextContent.Trim()).ToList();

            // Clicking activate must start the character and swap the button for the stop button.
            page.FindAll("button").Single(b => b.TextContent.Contains("激活角色")).Click();
            await Until(() => system.IsActivated(character));
            page.WaitForAssertion(() => Assert.Contains("停止运行", buttons()));
            Assert.DoesNotContain("激活角色", buttons());

            // Stop must end the run and bring the activate button back.
            page.FindAll("button").Single(b => b.TextContent.Contains("停止运行")).Click();
            await Until(() => !system.IsActivated(character));
            page.WaitForAssertion(() => Assert.Contains("激活角色", buttons()));
        }
        finally
        {
            await Cleanup(context, character);
        }
    }

    [Fact]
    public async Task FunctionViewListsTheCharactersModules_AndWhileItRunsTheRunningOnes()
    {
        using var model = new FakeModel();
        await using var context = CreateContext(model);
        var system = context.Services.GetRequiredService<ChatActivitySystem>();
        var character = NewCharacter(context, typeof(LateModule), typeof(EarlyModule));
        try
        {
            var page = context.Render<CharacterWorkspacePage>(p => p.Add(c => c.Name, character.Name));
            await page.FindAll("li.ant-menu-item").Single(i => i.TextContent.Contains("功能检视")).ClickAsync(new());
            var listed = () => page.FindAll(".node-item").Select(n => n.TextContent.Trim()).ToList();
            Assert.Contains("先启动", listed());
            Assert.Contains("后启动", listed());
            // BrokenModule is known to the system but not on this character, so it is not listed.
            Assert.DoesNotContain("坏模块", listed());

            await system.Activate(character);
            page.WaitForAssertion(() => Assert.Contains("正在运行", page.Markup));
            // A module dropped from the saved character keeps running, and is listed, until the next start.
            character.Modules.Remove(ModuleSystem.GetModuleID(typeof(EarlyModule)));
            context.Services.GetRequiredService<CharacterSystem>().SaveCharacter(character);
            Assert.Contains("先启动", listed());

            await system.Deactivate(character);
            // After the stop, the listing follows the saved modules again.
            page.WaitForAssertion(() => Assert.DoesNotContain("先启动", listed()));
        }
        finally
        {
            await Cleanup(context, character);
        }
    }
}
