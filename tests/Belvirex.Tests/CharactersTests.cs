/*
 * bUnit tests for character handling. Each runs on its own TestHost context against the real
 * storage folders. They cover the sidebar's create dialog, the root redirect, applying and
 * reloading settings, deletion, the welcome finish page, routing by escaped name, and storage
 * keys. Names get a random Guid suffix so runs do not collide, and each test deletes what it made
 * in a finally block. The helpers build the "/agent/" route from a name and read the name back
 * from NavigationManager's URI.
 */
using AntDesign;
using Belvirex.Components.Layout;
using Belvirex.Components.Pages.CharacterWorkspacePage;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Components.Pages.WelcomePage;
using Belvirex.Foundation;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Belvirex.Tests;

/// <summary>
/// A module type that has only the attribute; the finish-page test adds it to the module system.
/// </summary>
[Module(Name = "测试模块")]
public class CharactersTestModule;

public class CharactersTests
{
    /// <summary>
    /// A character's folder is its storage key under the storage root.
    /// </summary>
    private static string Folder(string storageKey) => Path.Combine(BelvirexPath.StorageFolderPath, storageKey);

    /// <summary>
    /// Sends both events so that components bound on either one receive the value.
    /// </summary>
    private static void Type(AngleSharp.Dom.IElement input, string value)
    {
        input.Input(value);
        input.Change(value);
    }

    /// <summary>
    /// Escaping keeps "/", ":" and "?" in a name from becoming parts of the path or query: "a/b"
    /// gives "/agent/a%2Fb".
    /// </summary>
    private static string Route(string name) => "/agent/" + Uri.EscapeDataString(name);

    /// <summary>
    /// Unescapes the whole path before cutting off the prefix, so it returns the name as created;
    /// the current path must start with "/agent/".
    /// </summary>
    private static string RoutedName(NavigationManager navigation) =>
        Uri.UnescapeDataString(new Uri(navigation.Uri).AbsolutePath)["/agent/".Length..];

    /// <summary>
    /// Matches characters by name rather than by object, so it also removes copies loaded by
    /// another CharacterSystem.
    /// </summary>
    private static void DeleteAll(CharacterSystem characters, params string[] names)
    {
        foreach (var character in characters.GetAllCharacters().Where(c => names.Contains(c.Name)))
            characters.DeleteCharacter(character);
    }

    [Fact]
    public async Task SidebarCreatesOnlyForANonBlankName_KeepsItAsTyped_AndFollowsTheList()
    {
        await using var context = TestHost.CreateContext();
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The name mixes non-ASCII text with ":", "/" and "?" to check that all of them survive
        // both as the display name and in the route.
        var name = "猫:娘/问?Cat" + Guid.NewGuid().ToString("N")[..6];
        var other = "Bob" + Guid.NewGuid().ToString("N")[..6];
        var before = characters.GetAllCharacters();
        var menu = context.Render<NavMenu>();
        try
        {
            // Opens the dialog for creating a character.
            await menu.Find("div.nav-item-icon:not(a)").ClickAsync(new());
            void Ok() => menu.FindAll(".ant-modal-footer button").Single(b => b.TextContent.Contains("OK")).Click();
            const string openDialog = ".ant-modal-root.ant-modal-open";
            // Empty and whitespace-only names must keep the dialog open and leave the character
            // list unchanged.
            foreach (var blank in new[] { "", "   " })
            {
                Type(menu.Find(".ant-modal input"), blank);
                Ok();
                Assert.NotEmpty(menu.FindAll(openDialog));
                Assert.Equal(before, characters.GetAllCharacters());
            }

            Type(menu.Find(".ant-modal input"), name);
            Ok();
            // WaitForAssertion retries until the render has caught up with the create.
            menu.WaitForAssertion(() => Assert.Empty(menu.FindAll(openDialog)));
            var created = characters.GetAllCharacters().Single(c => c.Name == name);
            // The character is saved at once, as character.json in its own folder.
            Assert.True(File.Exists(Path.Combine(Folder(created.StorageKey), "character.json")));
            Assert.Equal(name, RoutedName(navigation));
            // The sidebar link uses the escaped route.
            menu.WaitForAssertion(() => Assert.NotNull(menu.Find($"a.character-item[href='{Route(name)}']")));

            // A name for the same folder (Windows ignores case) opens the existing character.
            await menu.Find("div.nav-item-icon:not(a)").ClickAsync(new());
            Type(menu.Find(".ant-modal input"), name.ToUpperInvariant());
            Ok();
            // The route keeps the name as first typed, and the only character added since the
            // start is still the first one.
            Assert.Equal(name, RoutedName(navigation));
            Assert.Equal([created], characters.GetAllCharacters().Except(before));

            // A character saved elsewhere, off the renderer's thread, shows up too.
            await Task.Run(() => characters.SaveCharacter(characters.CreateCharacter(other)));
            // The sidebar must refresh after a CharacterSystem change made on a pool thread, so it
            // is waited for rather than checked once.
            menu.WaitForAssertion(() => Assert.NotNull(menu.Find($"a.character-item[href='{Route(other)}']")));
        }
        finally
        {
            // Every character made here goes, even one a fault let through.
            foreach (var character in characters.GetAllCharacters().Except(before))
                characters.DeleteCharacter(character);
        }
    }

    [Fact]
    public async Task RootGoesToSystemOnlyOnceACharacterExists()
    {
        await using var context = TestHost.CreateContext();
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The store must start empty, so the first render stays at "/".
        Assert.Empty(characters.GetAllCharacters());

        context.Render<MainLayout>();
        Assert.Equal("/", new Uri(navigation.Uri).AbsolutePath);

        var name = "Root" + Guid.NewGuid().ToString("N")[..6];
        characters.SaveCharacter(characters.CreateCharacter(name));
        try
        {
            // MainLayout decides the redirect when it renders, so it is rendered again after a
            // character is saved.
            context.Render<MainLayout>();
            Assert.Equal("/system", new Uri(navigation.Uri).AbsolutePath);
        }
        finally
        {
            DeleteAll(characters, name);
        }
    }

    [Fact]
    public async Task SettingsAreAppliedReloadedIntoTheSameInstance_AndSurviveARestart()
    {
        var name = "设定" + Guid.NewGuid().ToString("N")[..6];
        const string moduleId = "Belvirex.Tests.SomeModule";
        var birthday = new DateTime(2000, 1, 2, 3, 4, 5);
        try
        {
            await using (var context = TestHost.CreateContext())
            {
                var characters = context.Services.GetRequiredService<CharacterSystem>();
                // Putting the id in the module folder's strings makes it appear as a node that can
                // be checked on the page.
                context.Services.GetRequiredService<ModuleSystem>().GetModuleFolder().Strings.Add(moduleId);
                var character = characters.CreateCharacter(name);
                characters.SaveCharacter(character);
                var page = context.Render<CharacterConfigUI>(p => p.Add(c => c.Character, character));
                Task Press(string text) => page.FindAll("button").Single(b => b.TextContent.Contains(text)).ClickAsync(new());

                // The only checkbox on the page is checked; later this is read back as
                // AutoActivate.
                await page.Find("input[type=checkbox]").ChangeAsync(new() { Value = true });
                Type(page.Find("input.ant-input"), "一个测试角色");
                Type(page.Find("textarea"), "你是测试角色。");
                // Checking the tree node adds the id to character.Modules at once, before anything
                // is applied.
                await page.FindAll(".ant-tree-treenode").Single(n => n.TextContent.Contains(moduleId)).QuerySelector(".ant-tree-checkbox")!.ClickAsync(new());
                Assert.Contains(moduleId, character.Modules);
                character.Birthday = birthday; // as the DatePicker's binding sets it
                await Press("应用设定");

                // Holds on to the list object, then makes an unsaved description edit and clears
                // the list, so the reload must refill that same list and restore the saved
                // description.
                var modules = character.Modules;
                Type(page.Find("input.ant-input"), "未保存的简介");
                modules.Clear();
                await Press("重载设定");
                // Reload updates the existing Character and its Modules list in place, so
                // references held elsewhere stay valid.
                Assert.Same(character, characters.GetAllCharacters().Single(c => c.Name == name));
                Assert.Same(modules, character.Modules);
                Assert.Equal([moduleId], character.Modules);
                page.WaitForAssertion(() => Assert.Equal("一个测试角色", page.Find("input.ant-input").GetAttribute("value")));
            }

            // A restart: new systems read the folders again.
            using (var context = TestHost.CreateContext())
            {
                // InitBelvirex loads the characters from disk in the fresh context, which is what
                // a restart would read.
                await BelvirexFramework.InitBelvirex(context.Services);
                var saved = context.Services.GetRequiredService<CharacterSystem>().GetAllCharacters().Single(c => c.Name == name);
                // Each saved field is checked, the DateTime included, to show that the file round
                // trip keeps them all.
                Assert.True(saved.AutoActivate);
                Assert.Equal(birthday, saved.Birthday);
                Assert.Equal("一个测试角色", saved.Description);
                Assert.Equal("你是测试角色。", saved.Prompt);
                Assert.Equal([moduleId], saved.Modules);
            }
        }
        finally
        {
            // A fresh CharacterSystem loads from disk, so the cleanup works even if either context
            // failed before deleting.
            var reloaded = new CharacterSystem();
            reloaded.LoadCharacters();
            DeleteAll(reloaded, name);
        }
    }

    [Fact]
    public async Task DeleteAsksFirst_ThenRemovesTheFolderAndTheAvatar_AndGoesToSystem()
    {
        await using var context = TestHost.CreateContext();
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var name = "删除" + Guid.NewGuid().ToString("N")[..6];
        var character = characters.CreateCharacter(name);
        characters.SaveCharacter(character);
        try
        {
            // The confirm dialog renders into AntContainer, so the container is rendered first and
            // watched for the modal buttons.
            var container = context.Render<AntContainer>();
            var menu = context.Render<NavMenu>();
            var page = context.Render<CharacterWorkspacePage>(p => p.Add(c => c.Name, name));
            void Delete() => page.FindAll("button").Single(b => b.TextContent.Contains("删除角色")).Click();
            Task Answer(string button) => container.WaitForElements(".ant-modal-confirm-btns button")
                .Single(b => b.TextContent.Contains(button)).ClickAsync(new());

            Delete();
            container.WaitForAssertion(() => Assert.Contains($"确认要删除角色 [{name}] 吗", container.Markup));
            await Answer("Cancel");
            // Cancel must leave the folder in place.
            Assert.True(Directory.Exists(Folder(character.StorageKey)));

            Delete();
            await Answer("OK");
            // After OK the page goes to "/system", the folder is gone and the sidebar drops the
            // link.
            page.WaitForAssertion(() => Assert.Equal("/system", new Uri(navigation.Uri).AbsolutePath));
            Assert.False(Directory.Exists(Folder(character.StorageKey)));
            Assert.DoesNotContain(character, characters.GetAllCharacters());
            menu.WaitForAssertion(() => Assert.Empty(menu.FindAll($"a.character-item[href='{Route(name)}']")));
        }
        finally
        {
            DeleteAll(characters, name);
        }
    }

    [Fact]
    public async Task FinishPageOpensOrCreatesTheCharacter_AndOpensTheSystemTabs()
    {
        await using var context = TestHost.CreateContext();
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        var modules = context.Services.GetRequiredService<ModuleSystem>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // The store must start empty so the click creates the character rather than opening one.
        Assert.Empty(characters.GetAllCharacters());
        await modules.AddModules([typeof(CharactersTestModule)]);
        // A new Complete is rendered for each click; First takes the first matching button.
        void Click(string text) => context.Render<Complete>().FindAll("button").First(b => b.TextContent.Contains(text)).Click();
        try
        {
            Click("进入角色页");
            var created = Assert.Single(characters.GetAllCharacters());
            Assert.Equal("真央", created.Name);
            // The created character gets every known module, including the one added here.
            Assert.Equal(modules.GetAllModules().Select(ModuleSystem.GetModuleID).ToHashSet(), created.Modules);
            Assert.Contains(ModuleSystem.GetModuleID(typeof(CharactersTestModule)), created.Modules);
            Assert.Equal("真央", RoutedName(navigation));

            // An existing character is opened, not a second one made.
            navigation.NavigateTo("/welcome");
            Click("进入角色页");
            Assert.Single(characters.GetAllCharacters());
            Assert.Equal("真央", RoutedName(navigation));
        }
        finally
        {
            DeleteAll(characters, "真央");
            // The test module's id is also removed from the saved module folder, so later contexts
            // do not list it.
            modules.GetModuleFolder().Strings.Remove(ModuleSystem.GetModuleID(typeof(CharactersTestModule)));
            modules.SaveModuleFolder();
        }

        // The tab contents are tested elsewhere; only which tab is open counts here.
        context.ComponentFactories.AddStub<OverviewTab>();
        context.ComponentFactories.AddStub<MirrorSettingsTab>();
        context.ComponentFactories.AddStub<ModuleCenterTab>();
        context.ComponentFactories.AddStub<PluginMarketTab>();
        context.ComponentFactories.AddStub<PluginContextTab>();
        // Each button must lead to "/system", and a freshly rendered management page must select
        // that button's tab.
        foreach (var (button, tab) in new[] { ("前往系统管理", "功能管理"), ("前往插件市场", "插件市场") })
        {
            Click(button);
            Assert.Equal("/system", new Uri(navigation.Uri).AbsolutePath);
            var system = context.Render<SystemManagementPage>();
            Assert.Contains(tab, system.Find(".ant-tabs-tab-active").TextContent);
            // Removes the rendered pages before the next button.
            await context.DisposeComponentsAsync();
        }
    }

    [Fact]
    public async Task WorkspaceFindsTheCharacterByItsEscapedRouteName_AndWaitsOnAnUnknownName()
    {
        await using var context = TestHost.CreateContext();
        var characters = context.Services.GetRequiredService<CharacterSystem>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        // "#" would end a URL path, so the route must escape it just like ":", "/" and "?".
        var name = "a:b/c?d#" + Guid.NewGuid().ToString("N")[..6];
        characters.SaveCharacter(characters.CreateCharacter(name));
        try
        {
            navigation.NavigateTo(Route(name));
            // A real Router over the app assembly must resolve the escaped URL to the workspace
            // page.
            var router = context.Render<Router>(p => p
                .Add(r => r.AppAssembly, typeof(CharacterWorkspacePage).Assembly)
                .Add(r => r.Found, data => b =>
                {
                    b.OpenComponent<RouteView>(0);
                    b.AddComponentParameter(1, nameof(RouteView.RouteData), data);
                    b.CloseComponent();
                }));
            // The page header shows the decoded name.
            router.WaitForAssertion(() => Assert.Contains(name, router.Find("h4").TextContent));

            navigation.NavigateTo("/agent/Nobody" + Guid.NewGuid().ToString("N")[..6]);
            // An unknown name leaves the page waiting instead of failing.
            router.WaitForAssertion(() => Assert.Contains("正在寻找角色喵...", router.Markup));
        }
        finally
        {
            DeleteAll(characters, name);
        }
    }

    [Fact]
    public void StorageKeyReplacesIllegalCharacters_AndATakenFolderGivesTheExistingCharacter()
    {
        // A CharacterSystem created without any test context works directly on the storage folder.
        var characters = new CharacterSystem();
        var name = "a/b:c*d?e|" + Guid.NewGuid().ToString("N")[..6];
        var character = characters.CreateCharacter(name);
        Assert.Equal(name, character.Name);
        // Each of "/", ":", "*", "?" and "|" becomes "_", so "a/b:c*d?e|" gives "a_b_c_d_e_",
        // followed by the untouched suffix.
        Assert.Equal("a_b_c_d_e_" + name[10..], character.StorageKey);
        characters.SaveCharacter(character);
        try
        {
            // Another name for the same folder (Windows ignores case) must not overwrite it.
            var again = characters.CreateCharacter(name.Replace('/', '\\').ToUpperInvariant());
            // CreateCharacter returns the same object, and only one character uses the key.
            Assert.Same(character, again);
            Assert.Single(characters.GetAllCharacters(), c => c.StorageKey == character.StorageKey);
        }
        finally
        {
            characters.DeleteCharacter(character);
        }
    }
}
