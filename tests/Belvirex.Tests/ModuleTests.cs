/*
 * Tests the module UI against real module registration: editing the module tree in the module
 * center, the module detail view with its generated form and custom editor, per-character and
 * global configuration saving, choosing a character's modules, and the global UI overlay. The
 * types declared first are fixtures, and each one drives one case: TestModule carries every
 * attribute value and a global UI, TestEditorModule has a custom editor, TestPlainModule has no
 * configuration, and TestFormModule's configuration covers the form's special member kinds. Each
 * test gets bUnit contexts from StartAsync, and DisposeAsync disposes all of them. Calling
 * StartAsync again with no types gives a fresh ModuleSystem that reads the saved tree back, so a
 * test can check what survives a restart.
 */
using AntDesign;
using Belvirex.Components.Overlay;
using Belvirex.Components.Pages.CharacterWorkspacePage;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Components.Shared.Modules;
using Belvirex.Foundation;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Belvirex.Tests;

/// <summary>
/// Configuration shared by both configurable test modules; the detail tests find its default
/// Greeting as value="默认问候" in the generated form's input.
/// </summary>
public class TestConfig
{
    public string Greeting { get; set; } = "默认问候";
}

/// <summary>
/// Each attribute value is asserted in the detail test (LaunchOrder 3 shows as "启动顺序: 3", Url as
/// the href), and GlobalUI is what the overlay test looks for.
/// </summary>
[Module(Name = "测试模块", Description = "测试用的模块", Url = "http://127.0.0.1/doc", LaunchOrder = 3, GlobalUI = typeof(TestGlobalUI))]
public class TestModule : IConfigurable<TestConfig>
{
    /// <summary>
    /// Typed as object although the class implements IConfigurable&lt;TestConfig&gt;, so the tests
    /// cast it back to TestConfig to read Greeting.
    /// </summary>
    public object Configuration { get; set; } = new TestConfig();
}

/// <summary>
/// EditorUI names the component the detail view renders for this module; TestEditor also renders
/// its DefaultUI, so the generated form shows up next to it.
/// </summary>
[Module(Name = "测试编辑器模块", EditorUI = typeof(TestEditor))]
public class TestEditorModule : IConfigurable<TestConfig>
{
    public object Configuration { get; set; } = new TestConfig();
}

/// <summary>
/// Implements no IConfigurable, so the detail view must show no inputs and no 应用到全局 button for it.
/// </summary>
[Module(Name = "无配置测试模块")]
public class TestPlainModule;

/// <summary>
/// Because this is a struct, Point returns a copy; the form test only sees X change in
/// Form().Point.X if the edited copy is assigned back to Point.
/// </summary>
public struct TestPoint
{
    public int X { get; set; }
}

/// <summary>
/// Each member covers one case of the generated form: a get-only value, a struct, a dictionary and
/// an array.
/// </summary>
public class TestFormConfig
{
    /// <summary>
    /// No setter, so the form must show this value as text and put it in no input.
    /// </summary>
    public string Fixed { get; } = "只读值";
    public TestPoint Point { get; set; }
    /// <summary>
    /// Shown as a nested group; its Count is get-only, which is why the struct's X is the only
    /// number box.
    /// </summary>
    public Dictionary<string, string> Names { get; set; } = [];
    /// <summary>
    /// Starts with two items: adding one gives ["甲", "乙", ""], and then removing 甲 leaves ["乙",
    /// ""].
    /// </summary>
    public string[] Tags { get; set; } = ["甲", "乙"];
}

[Module(Name = "表单测试模块")]
public class TestFormModule : IConfigurable<TestFormConfig>
{
    public object Configuration { get; set; } = new TestFormConfig();
}

/// <summary>
/// Renders one marker div with id test-global-ui, which the overlay test counts to see whether the
/// module's global UI is mounted.
/// </summary>
public class TestGlobalUI : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddMarkupContent(0, "<div id=\"test-global-ui\"></div>");
}

/// <summary>
/// The detail view sets these parameters; the editor writes them as one line of text and then
/// renders the default form.
/// </summary>
public class TestEditor : ComponentBase
{
    [Parameter] public Character? Character { get; set; }
    [Parameter] public ChatActivity? ChatActivity { get; set; }
    [Parameter] public object? Module { get; set; }
    [Parameter] public object? Configuration { get; set; }
    [Parameter] public RenderFragment? DefaultUI { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With character 详情角色 and a fresh TestConfig, this renders "编辑器:详情角色:默认问候:True", where
        // True means a Module instance was passed.
        builder.AddContent(0, $"编辑器:{Character?.Name}:{(Configuration as TestConfig)?.Greeting}:{Module != null}");
        // Rendering DefaultUI after the text keeps the generated form's input in the markup, and
        // the editor test checks for it.
        builder.AddContent(1, DefaultUI);
    }
}

/// <summary>
/// Registers the test module types the way plug-in loading does; the shared module tree is put back
/// as it was after each test.
/// </summary>
public class ModuleTests : IAsyncLifetime
{
    /// <summary>
    /// File in which the module tree is saved; the tests change it, and DisposeAsync puts back the
    /// snapshot taken in savedFolder.
    /// </summary>
    private static readonly string FolderFile = Path.Combine(BelvirexPath.StorageFolderPath, "Settings", "ModuleFolder.json");
    private static readonly string ModuleId = ModuleSystem.GetModuleID(typeof(TestModule));
    /// <summary>
    /// Read when the test class is created, before the test body changes the tree; null means the
    /// file did not exist, and DisposeAsync then deletes it.
    /// </summary>
    private readonly string? savedFolder = File.Exists(FolderFile) ? File.ReadAllText(FolderFile) : null;
    /// <summary>
    /// Every context opened by StartAsync, including the extra "restart" ones, so that DisposeAsync
    /// can dispose them all.
    /// </summary>
    private readonly List<BunitContext> contexts = [];

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Contexts are disposed first, and only then is the file restored, so that nothing written
    /// during disposal is left behind.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var context in contexts)
            await context.DisposeAsync();
        if (savedFolder == null)
            File.Delete(FolderFile);
        else
            File.WriteAllText(FolderFile, savedFolder);
    }

    /// <summary>
    /// Registers the given types on the new context's ModuleSystem; with no types it only loads the
    /// saved state, which is how the tests simulate a restart.
    /// </summary>
    private async Task<BunitContext> StartAsync(params Type[] moduleTypes)
    {
        var context = TestHost.CreateContext();
        contexts.Add(context);
        await context.Services.GetRequiredService<ModuleSystem>().AddModules([.. moduleTypes]);
        return context;
    }

    /// <summary>
    /// Deletes the storage folder named by a character's storage key, with its contents, if it
    /// exists.
    /// </summary>
    private static void DeleteFolder(string storageKey)
    {
        if (Directory.Exists(Path.Combine(BelvirexPath.StorageFolderPath, storageKey)))
            Directory.Delete(Path.Combine(BelvirexPath.StorageFolderPath, storageKey), true);
    }

    private static T Service<T>(BunitContext context) where T : notnull => context.Services.GetRequiredService<T>();

    [Fact]
    public async Task ModuleCenter_EditsTheTree_AndTheTreeSurvivesARestart()
    {
        // Adding a module with no saved place in the tree puts its ID into the root's Strings, as
        // the next line checks.
        var context = await StartAsync(typeof(TestModule));
        Assert.Contains(ModuleId, Service<ModuleSystem>(context).GetModuleFolder().Strings);
        var cut = context.Render<ModuleCenterTab>();

        // 新建子分类 twice on the root, then rename the first one.
        await cut.Find(".node-actions button").ClickAsync(new MouseEventArgs());
        await cut.Find(".node-actions button").ClickAsync(new MouseEventArgs());
        // Among all node action buttons, the first whose inner HTML contains "edit" belongs to the
        // first new category; the modal then gets both input and change events before confirming.
        await cut.FindAll(".node-actions button").First(b => b.InnerHtml.Contains("edit")).ClickAsync(new MouseEventArgs());
        await cut.Find(".ant-modal input").InputAsync(new ChangeEventArgs { Value = "对话类" });
        await cut.Find(".ant-modal input").ChangeAsync(new ChangeEventArgs { Value = "对话类" });
        await cut.Find(".ant-modal .ant-btn-primary").ClickAsync(new MouseEventArgs());

        // Drag the module into 对话类, then the other category into 对话类.
        await Node("测试模块").MouseDownAsync(new MouseEventArgs());
        // Only this first drop raises mouseenter on the target; the second drop goes straight from
        // mousedown to mouseup, and the checks below expect both to land.
        await Node("对话类").TriggerEventAsync("onmouseenter", new MouseEventArgs());
        await Node("对话类").MouseUpAsync(new MouseEventArgs());
        await Node("未命名分类").MouseDownAsync(new MouseEventArgs());
        await Node("对话类").MouseUpAsync(new MouseEventArgs());
        // 对话类 dropped onto its own sub-category stays where it is.
        await Node("对话类").MouseDownAsync(new MouseEventArgs());
        await Node("未命名分类").MouseUpAsync(new MouseEventArgs());

        // A fresh context reads the tree from disk: the module sits only under 对话类, and 未命名分类 is
        // its single sub-category, which shows that the self-drop changed nothing.
        var restarted = Service<ModuleSystem>(await StartAsync()).GetModuleFolder();
        var category = Assert.Single(restarted.Folders, f => f.Name == "对话类");
        Assert.Contains(ModuleId, category.Strings);
        Assert.DoesNotContain(ModuleId, restarted.Strings);
        Assert.Equal("未命名分类", Assert.Single(category.Folders).Name);

        // Deleting 对话类 hands its module and sub-category to the root.
        await Node("对话类").QuerySelectorAll(".node-actions button").Last().ClickAsync(new MouseEventArgs());
        restarted = Service<ModuleSystem>(await StartAsync()).GetModuleFolder();
        Assert.DoesNotContain(restarted.Folders, f => f.Name == "对话类");
        Assert.Contains(ModuleId, restarted.Strings);
        Assert.Contains(restarted.Folders, f => f.Name == "未命名分类");

        // Matches on the trimmed text's prefix, because a node's text holds more than its label;
        // the first match in document order wins.
        AngleSharp.Dom.IElement Node(string text) => cut.FindAll(".node-item").First(n => n.TextContent.Trim().StartsWith(text));
    }

    [Fact]
    public async Task ModuleDetails_ShowTheAttribute_TheGeneratedForm_AndTheCustomEditor()
    {
        var context = await StartAsync(typeof(TestModule), typeof(TestEditorModule));
        var detail = context.Render<ModuleDetailView>(p => p.Add(v => v.ModuleType, typeof(TestModule)));
        // Attribute name, the 内置插件 label, the module ID, launch order, description, doc link and
        // the configuration default must all appear in the rendered markup.
        foreach (var text in new[] { "测试模块", "内置插件", ModuleId, "启动顺序: 3", "测试用的模块", "href=\"http://127.0.0.1/doc\"", "value=\"默认问候\"" })
            Assert.Contains(text, detail.Markup);
        // The same view switched to a module that is not configurable keeps no form of the earlier one.
        detail.Render(p => p.Add(v => v.ModuleType, typeof(TestPlainModule)));
        Assert.Empty(detail.FindAll("input"));
        Assert.DoesNotContain("应用到全局", detail.Markup);

        var character = new Character { Name = "详情角色" };
        var editor = context.Render<ModuleDetailView>(p => p
            .Add(v => v.ModuleType, typeof(TestEditorModule))
            .Add(v => v.Character, character)
            .Add(v => v.ChatActivity, new ChatActivity(character, null!, new ModuleContainer([new TestEditorModule()]))));
        Assert.Contains("编辑器:详情角色:默认问候:True", editor.Markup);
        Assert.Contains("value=\"默认问候\"", editor.Markup);
    }

    [Fact]
    public async Task ModuleForm_ShowsAGetOnlyValueAsText_EditsAStructsField_AndGrowsAndShrinksAnArray()
    {
        var context = await StartAsync(typeof(TestFormModule));
        var character = new Character { Name = "表单角色" };
        var running = new TestFormModule();
        // The dictionary is shown as a nested group, without its indexer.
        var cut = context.Render<ModuleDetailView>(p => p
            .Add(v => v.ModuleType, typeof(TestFormModule))
            .Add(v => v.Character, character)
            .Add(v => v.ChatActivity, new ChatActivity(character, null!, new ModuleContainer([running]))));
        // Reads the running instance's live configuration, so each assertion sees the form's edits
        // without any save step.
        TestFormConfig Form() => (TestFormConfig)running.Configuration;

        Assert.Contains("只读值", cut.Markup);
        // The get-only value appears in the markup, but no input carries it as its value.
        Assert.DoesNotContain(cut.FindAll("input"), i => i.GetAttribute("value") == "只读值");
        // The struct's X is the only number box: the dictionary's Count is get-only.
        await Assert.Single(cut.FindAll("input.ant-input-number-input")).ChangeAsync(new ChangeEventArgs { Value = "5" });
        Assert.Equal(5, Form().Point.X);

        // Single requires exactly one 添加 button, the array's, so the dictionary group must not
        // offer one.
        await cut.FindAll("button").Single(b => b.TextContent.Contains("添加")).ClickAsync(new MouseEventArgs());
        Assert.Equal(["甲", "乙", ""], Form().Tags);
        // The remove button is found inside the parent of the input that holds 甲, so the click
        // deletes that row only.
        await cut.FindAll("input").First(i => i.GetAttribute("value") == "甲").ParentElement!.QuerySelector("button")!.ClickAsync(new MouseEventArgs());
        Assert.Equal(["乙", ""], Form().Tags);
    }

    [Fact]
    public async Task ConfigSaveUI_SavesGloballyAndForTheCharacter_AndCancellingShowsTheGlobalValues()
    {
        var context = await StartAsync(typeof(TestModule));
        // A GUID in the name gives each run its own storage key, so files left by an earlier run
        // cannot clash.
        var character = new Character { Name = "配置角色" + Guid.NewGuid().ToString("N") };
        var running = new TestModule();
        var cut = context.Render<ModuleDetailView>(p => p
            .Add(v => v.ModuleType, typeof(TestModule))
            .Add(v => v.Character, character)
            .Add(v => v.ChatActivity, new ChatActivity(character, null!, new ModuleContainer([running]))));
        var configurations = Service<ConfigurationSystem>(context);
        try
        {
            // The edit is applied to the running instance at once, before any save.
            await Edit("全局问候");
            Assert.Equal("全局问候", ((TestConfig)running.Configuration).Greeting);
            // The first Popconfirm in the view stores the edited value as the global
            // configuration, which the finally block deletes again.
            await Confirm(0);
            await Edit("角色问候");
            await cut.FindAll("button").First(b => b.TextContent.Contains("应用到角色")).ClickAsync(new MouseEventArgs());
            Assert.True(configurations.HasConfiguration(typeof(TestModule), character.StorageKey));
            // A new ConfigurationSystem reads from storage, so this proves the character's copy
            // was written to disk rather than only cached.
            Assert.Equal("角色问候", ((TestConfig)new ConfigurationSystem().GetConfiguration(typeof(TestModule), character.StorageKey)).Greeting);

            // The second Popconfirm removes the character's copy, after which the form and the
            // running instance show the global value again.
            await Confirm(1);
            Assert.False(configurations.HasConfiguration(typeof(TestModule), character.StorageKey));
            Assert.Contains("value=\"全局问候\"", cut.Markup);
            Assert.Equal("全局问候", ((TestConfig)running.Configuration).Greeting);
            // Read afresh, the character without its own copy falls back to the global one.
            Assert.Equal("全局问候", ((TestConfig)new ConfigurationSystem().GetConfiguration(typeof(TestModule), character.StorageKey)).Greeting);
        }
        finally
        {
            // Runs even when an assertion fails, removing the global configuration and the
            // character's folder that the test created.
            configurations.DeleteConfiguration(typeof(TestModule), "");
            DeleteFolder(character.StorageKey);
        }

        async Task Edit(string text)
        {
            await cut.Find("input.ant-input").InputAsync(new ChangeEventArgs { Value = text });
            await cut.Find("input.ant-input").ChangeAsync(new ChangeEventArgs { Value = text });
        }
        // Calls the Popconfirm's OnConfirm through the renderer's dispatcher instead of clicking
        // its pop-up; the index follows the order in which FindComponents finds them.
        Task Confirm(int index) => cut.InvokeAsync(() => cut.FindComponents<Popconfirm>()[index].Instance.OnConfirm.InvokeAsync(new MouseEventArgs()));
    }

    [Fact]
    public async Task CharacterModules_TickingACategoryTicksItsModules_AndAnUnknownModuleIsShown()
    {
        var context = await StartAsync(typeof(TestModule), typeof(TestEditorModule));
        var modules = Service<ModuleSystem>(context);
        var category = new StringFolder("选择测试");
        // Both module IDs are moved from the root into a new category, so the category's checkbox
        // is the only place they appear.
        category.Strings.AddRange([ModuleId, ModuleSystem.GetModuleID(typeof(TestEditorModule))]);
        modules.GetModuleFolder().Strings.RemoveAll(category.Strings.Contains);
        modules.GetModuleFolder().Folders.Add(category);
        // An ID with no registered type, which the character's module tree must show with the
        // 无法识别的模块 prefix.
        modules.GetModuleFolder().Strings.Add("Belvirex.Tests.VanishedModule");
        var characters = Service<CharacterSystem>(context);
        // The unique name keeps this character apart from others; the finally block deletes it
        // even if a check fails.
        var character = characters.CreateCharacter("模块选择" + Guid.NewGuid().ToString("N"));
        try
        {
            var cut = context.Render<CharacterConfigUI>(p => p.Add(v => v.Character, character));
            Assert.Contains("[无法识别的模块] Belvirex.Tests.VanishedModule", cut.Markup);
            Assert.Contains("测试编辑器模块", cut.Markup);

            // Ticking the category ticks both of its modules, and character.Modules must end up
            // holding exactly those two IDs.
            await cut.FindAll(".ant-tree-treenode").First(n => n.TextContent.Trim() == "选择测试")
                .QuerySelector(".ant-tree-checkbox")!.ClickAsync(new MouseEventArgs());
            Assert.Equal(category.Strings.ToHashSet(), character.Modules);
        }
        finally
        {
            characters.DeleteCharacter(character);
        }
    }

    [Fact]
    public async Task GlobalUIOverlay_ShowsAModulesGlobalUI_UntilItsPluginUnloads()
    {
        // No module types are registered yet, so the overlay starts with no marker div.
        var context = await StartAsync();
        var cut = context.Render<GlobalUIOverlay>();
        Assert.Empty(cut.FindAll("#test-global-ui"));

        await Service<ModuleSystem>(context).AddModules([typeof(TestModule)]);
        // WaitForAssertion retries until the overlay has rerendered after the module is added.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("#test-global-ui")));

        await Service<ModuleSystem>(context).RemoveModules([typeof(TestModule)]);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("#test-global-ui")));
        // Unloading removes the global UI but keeps the module's ID in the saved tree.
        Assert.Contains(ModuleId, Service<ModuleSystem>(context).GetModuleFolder());
    }
}
