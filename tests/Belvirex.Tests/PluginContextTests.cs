/*
 * Tests the plug-in environment: syncing builds and loads plug-ins from source folders, a single
 * plug-in can be reloaded or all of them recompiled from the UI, broken or missing plug-ins show
 * up in the sync report, and a plug-in whose folder is gone gets unloaded. TinyPluginFixture
 * writes two source plug-ins once for the class: Tiny, and TinyUser, which declares Tiny as a
 * dependency and references Tiny's built assembly. Each test makes its own context with Create,
 * and the UI tests click PluginContextTab buttons and wait up to BuildTimeout for builds to
 * finish. The last two tests call DependencyResolver directly to check version comparison and load
 * order.
 */
using AngleSharp.Dom;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Components.Shared.Modules;
using Belvirex.Framework;
using Belvirex.PluginContext;
using Microsoft.Extensions.DependencyInjection;

namespace Belvirex.Tests;

/// <summary>
/// Writes a tiny plug-in into the temporary plug-in folder for this class's tests; the first sync
/// builds it, and a second one that uses its types, and the later ones reuse the builds. The folders go when the class ends.
/// </summary>
public sealed class TinyPluginFixture : IDisposable
{
    public const string Id = "Belvirex.Test.Tiny";
    /// <summary>
    /// Module.cs puts the code in a namespace named after the plug-in ID, so the type's full name
    /// is the ID plus ".TinyModule".
    /// </summary>
    public const string ModuleId = "Belvirex.Test.Tiny.TinyModule";
    public const string UserId = "Belvirex.Test.TinyUser";
    public const string UserModuleId = "Belvirex.Test.TinyUser.UserModule";

    public TinyPluginFixture()
    {
        // The context is used only to find the plug-in root and is disposed when the constructor
        // ends.
        using var context = TestHost.CreateContext();
        WritePlugin(Root(context), Id, "[Belvirex.Framework.Module(Name = \"Tiny\")] public class TinyModule { }");
        // UserModule has a field of Tiny's module type, so its assembly binds to Tiny's; the
        // reload test uses this to check the dependent is rebuilt against the new type.
        WritePlugin(Root(context), UserId, "[Belvirex.Framework.Module] public class UserModule { public Belvirex.Test.Tiny.TinyModule Tiny = new(); }",
            $$"""{ "{{Id}}": "1.0.0" }""");
    }

    public static string Root(BunitContext context) => context.Services.GetRequiredService<PluginContext.PluginContext>().PluginRootDirectory;

    /// <summary>
    /// Writes manifest.json, a project file and Module.cs into root/id; dependencies is inserted
    /// into the manifest as raw JSON and defaults to an empty object.
    /// </summary>
    public static void WritePlugin(string root, string id, string code, string dependencies = "{}")
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        File.WriteAllText(Path.Combine(folder, "manifest.json"), $$"""{ "Id": "{{id}}", "Version": "1.0.0", "Dependencies": {{dependencies}} }""");
        // Only the plug-ins that depend on another use its types.
        var reference = dependencies == "{}" ? "" : """<Reference Include="Belvirex.Test.Tiny" HintPath="$(BelvirexPluginDirectory)Belvirex.Test.Tiny/bin/Belvirex.Test.Tiny.dll" Private="false" />""";
        File.WriteAllText(Path.Combine(folder, id + ".csproj"), $$"""
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
              <ItemGroup>
                <Reference Include="belvirex-client" HintPath="$(BelvirexClientDirectory)belvirex-client.dll" Private="false" />
                {{reference}}
              </ItemGroup>
            </Project>
            """);
        // The given code follows a file-scoped namespace named after the ID.
        File.WriteAllText(Path.Combine(folder, "Module.cs"), $"namespace {id};\n{code}\n");
    }

    /// <summary>
    /// Deletes only the fixture's two folders; the tests that create extra plug-ins delete those
    /// themselves.
    /// </summary>
    public void Dispose()
    {
        using var context = TestHost.CreateContext();
        Directory.Delete(Path.Combine(Root(context), Id), true);
        Directory.Delete(Path.Combine(Root(context), UserId), true);
    }
}

public class PluginContextTests : IClassFixture<TinyPluginFixture>
{
    private static readonly TimeSpan BuildTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Returns a new context together with its PluginContext and ModuleSystem; the caller must
    /// dispose the context.
    /// </summary>
    private static (BunitContext, PluginContext.PluginContext, ModuleSystem) Create()
    {
        var context = TestHost.CreateContext();
        return (context, context.Services.GetRequiredService<PluginContext.PluginContext>(), context.Services.GetRequiredService<ModuleSystem>());
    }

    /// <summary>
    /// Picks the first button whose text contains the label.
    /// </summary>
    private static IElement Button(IRenderedComponent<PluginContextTab> tab, string label) =>
        tab.FindAll("button").First(button => button.TextContent.Contains(label));

    [Fact]
    public async Task SyncButtonLoadsThePluginAndTheTabShowsIt()
    {
        var (context, plugins, modules) = Create();
        await using var _ = context;
        var tab = context.Render<PluginContextTab>();

        await Button(tab, "同步环境").ClickAsync(new());

        // Waits, up to BuildTimeout, for the sync started by the click to build and load the
        // plug-ins.
        tab.WaitForAssertion(() => Assert.Contains("已加载", tab.Markup), BuildTimeout);
        Assert.Contains(TinyPluginFixture.Id, tab.Markup);
        Assert.Contains("1.0.0", tab.Markup);
        // Two processing badges are expected, matching the fixture's two loaded plug-ins.
        Assert.Equal(2, tab.FindAll(".ant-badge-status-processing").Count);
        Assert.NotNull(modules.GetModule(TinyPluginFixture.ModuleId));
        // A plug-in's module type maps back to its plug-in ID, while a host type such as
        // ModuleSystem maps to null.
        Assert.Equal(TinyPluginFixture.Id, plugins.GetTypeAttachedPlugin(modules.GetModule(TinyPluginFixture.ModuleId)!));
        Assert.Null(plugins.GetTypeAttachedPlugin(typeof(ModuleSystem)));
    }

    [Fact]
    public async Task ReloadButtonReplacesTheModuleTypesAndReloadsDependents()
    {
        var (context, plugins, modules) = Create();
        await using var _ = context;
        // Loads synchronously, so the old type can be captured before the tab is rendered.
        plugins.SyncPluginEnvironment();
        var oldType = modules.GetModule(TinyPluginFixture.ModuleId)!;
        var events = new List<string>();
        modules.ModulesUnloadedAsync += types => { events.Add("unloaded " + string.Join(",", types.Select(ModuleSystem.GetModuleID))); return Task.CompletedTask; };
        modules.ModulesLoadedAsync += types => { events.Add("loaded " + string.Join(",", types.Select(ModuleSystem.GetModuleID))); return Task.CompletedTask; };
        var tab = context.Render<PluginContextTab>();

        await Button(tab, "重载此插件").ClickAsync(new());

        // Four events are expected: the dependent is unloaded before Tiny, and after the reload
        // Tiny is loaded before the dependent.
        tab.WaitForAssertion(() => Assert.Equal(4, events.Count), BuildTimeout);
        Assert.Equal(["unloaded " + TinyPluginFixture.UserModuleId, "unloaded " + TinyPluginFixture.ModuleId,
            "loaded " + TinyPluginFixture.ModuleId, "loaded " + TinyPluginFixture.UserModuleId], events);
        var newType = modules.GetModule(TinyPluginFixture.ModuleId)!;
        // The reloaded type is a new Type object: only one type with that name stays registered,
        // and the old one is no longer attached to any plug-in.
        Assert.NotSame(oldType, newType);
        Assert.Single(modules.GetAllModules(), type => type.FullName == TinyPluginFixture.ModuleId);
        Assert.Equal(TinyPluginFixture.Id, plugins.GetTypeAttachedPlugin(newType));
        Assert.Null(plugins.GetTypeAttachedPlugin(oldType));
        var tinyField = modules.GetModule(TinyPluginFixture.UserModuleId)!.GetField("Tiny")!;
        // The dependent's field now has the new TinyModule type, which shows the dependent was
        // loaded again against the new assembly.
        Assert.Same(newType, tinyField.FieldType);
    }

    [Fact]
    public async Task ModuleDetailReloadButtonReloadsTheModulesPlugin()
    {
        var (context, plugins, modules) = Create();
        await using var _ = context;
        plugins.SyncPluginEnvironment();
        var oldType = modules.GetModule(TinyPluginFixture.ModuleId)!;
        var detail = context.Render<ModuleDetailView>(parameters => parameters.Add(view => view.ModuleType, oldType));
        Assert.Contains(TinyPluginFixture.Id, detail.Markup);

        await detail.Find("button").ClickAsync(new());

        // The "?? oldType" keeps the check failing, and so retrying, while the module is unloaded
        // and GetModule returns null.
        detail.WaitForAssertion(() => Assert.NotSame(oldType, modules.GetModule(TinyPluginFixture.ModuleId) ?? oldType), BuildTimeout);
        Assert.True(plugins.CurrentPluginLoadContexts.ContainsKey(TinyPluginFixture.Id));
    }

    [Fact]
    public async Task RecompileButtonRebuildsEveryPlugin()
    {
        var (context, plugins, modules) = Create();
        await using var _ = context;
        plugins.SyncPluginEnvironment();
        // The built assembly sits at bin/<id>.dll inside the plug-in's folder; its write time
        // before the recompile is the baseline.
        var assembly = Path.Combine(plugins.GetPluginDirectoryPath(TinyPluginFixture.Id), "bin", TinyPluginFixture.Id + ".dll");
        var builtAt = File.GetLastWriteTimeUtc(assembly);
        var tab = context.Render<PluginContextTab>();

        await Button(tab, "重新编译所有插件").ClickAsync(new());

        // The recompile is done once the button loses its loading class; a newer write time on the
        // DLL then proves it was rebuilt.
        tab.WaitForAssertion(() => Assert.DoesNotContain("ant-btn-loading", Button(tab, "重新编译所有插件").ClassName), BuildTimeout);
        Assert.True(File.GetLastWriteTimeUtc(assembly) > builtAt);
        Assert.Contains("已加载", tab.Markup);
        Assert.NotNull(modules.GetModule(TinyPluginFixture.ModuleId));
    }

    [Fact]
    public async Task SyncReportsBrokenAndMissingPluginsAndStillLoadsTheOthers()
    {
        var (context, plugins, modules) = Create();
        await using var _ = context;
        var root = TinyPluginFixture.Root(context);
        // GUID suffixes keep these plug-in IDs unique per run.
        var broken = "Belvirex.Test.Broken" + Guid.NewGuid().ToString("N");
        var dependent = "Belvirex.Test.Dependent" + Guid.NewGuid().ToString("N");
        // Source that does not compile, so the report's message for it must contain a compiler
        // "error CS" code.
        TinyPluginFixture.WritePlugin(root, broken, "public class Broken { int }");
        // Depends on a plug-in that does not exist, so it fails with that ID in the message.
        TinyPluginFixture.WritePlugin(root, dependent, "public class Dependent { }", """{ "Belvirex.Test.Missing": "1.0" }""");
        var malformed = Directory.CreateDirectory(Path.Combine(root, "Belvirex.Test.Malformed" + Guid.NewGuid().ToString("N"))).FullName;
        // Truncated JSON: no ID can be read, so the failure is keyed by the folder name and is a
        // Newtonsoft JsonException.
        File.WriteAllText(Path.Combine(malformed, "manifest.json"), """{ "Id": """);
        try
        {
            var report = plugins.SyncPluginEnvironment();

            Assert.Contains("error CS", report.Failed[broken].Message);
            Assert.Contains("Belvirex.Test.Missing", report.Failed[dependent].Message);
            Assert.IsAssignableFrom<Newtonsoft.Json.JsonException>(report.Failed[Path.GetFileName(malformed)]);
            // The failures do not stop the fixture's plug-in from loading.
            Assert.Contains(TinyPluginFixture.Id, report.Loaded);
            Assert.NotNull(modules.GetModule(TinyPluginFixture.ModuleId));

            // The tab lists the others, and the details show the selected plug-in's own state even
            // right after another plug-in's.
            var tab = context.Render<PluginContextTab>();
            void Select(string id) => tab.FindAll("li.ant-menu-item").First(item => item.TextContent.Contains(id)).Click();
            Select(broken);
            // After the broken plug-in is selected, the details tag reads 未加载; selecting Tiny
            // right after must switch it to 已加载.
            Assert.Equal("未加载", tab.Find(".ant-descriptions .ant-tag").TextContent.Trim());
            Select(TinyPluginFixture.Id);
            Assert.Equal("已加载", tab.Find(".ant-descriptions .ant-tag").TextContent.Trim());
        }
        finally
        {
            // Removes the three extra folders even if a check fails.
            Directory.Delete(Path.Combine(root, broken), true);
            Directory.Delete(Path.Combine(root, dependent), true);
            Directory.Delete(malformed, true);
        }
    }

    [Fact]
    public void SyncUnloadsAPluginWhoseFolderIsGone()
    {
        var (context, plugins, modules) = Create();
        using var _ = context;
        Assert.Empty(plugins.SyncPluginEnvironment().Failed);
        var folder = plugins.GetPluginDirectoryPath(TinyPluginFixture.Id);
        // The Tiny folder is moved outside the plug-in root, under TestHost.RootFolder, so the
        // next sync no longer finds it.
        var aside = Path.Combine(TestHost.RootFolder, TinyPluginFixture.Id);
        Directory.Move(folder, aside);
        try
        {
            var report = plugins.SyncPluginEnvironment();

            // Both plug-ins are unloaded, the dependent first; the dependent also fails, with
            // Tiny's ID in the message, because its dependency is gone.
            Assert.Equal([TinyPluginFixture.UserId, TinyPluginFixture.Id], report.Unloaded);
            Assert.Contains(TinyPluginFixture.Id, report.Failed[TinyPluginFixture.UserId].Message);
            Assert.Empty(plugins.CurrentPluginLoadContexts);
            Assert.Null(modules.GetModule(TinyPluginFixture.ModuleId));
        }
        finally
        {
            // Puts the folder back so the class's other tests still find Tiny.
            Directory.Move(aside, folder);
        }
    }

    [Fact]
    public void VersionsCompareNumericallyBySegment()
    {
        // Segments compare as numbers: 10 > 9 makes "1.10" newer than "1.9", and 2 < 10 makes
        // "2.0" older than "10.0", though both would sort the other way as text.
        Assert.True(DependencyResolver.CompareVersions("1.10", "1.9") > 0);
        Assert.True(DependencyResolver.CompareVersions("2.0", "10.0") < 0);
        // "1.0" and "1.0.0" compare equal, and GetMajorVersion takes the first number, reading 3
        // from "3.2.1" and 2 from "v2".
        Assert.Equal(0, DependencyResolver.CompareVersions("1.0", "1.0.0"));
        Assert.Equal(3, DependencyResolver.GetMajorVersion("3.2.1"));
        Assert.Equal(2, DependencyResolver.GetMajorVersion("v2"));
    }

    [Fact]
    public void LoadOrderPutsDependenciesFirstAndRejectsMissingAndCyclicOnes()
    {
        // Every dependency requires version "1.0", the version each manifest has.
        static PluginManifest Manifest(string id, params string[] dependencies) =>
            new() { Id = id, Version = "1.0", Dependencies = dependencies.ToDictionary(d => d, _ => "1.0") };
        // A→B→C is a valid chain; D needs a plug-in that is absent and E needs D; F and G depend
        // on each other.
        var manifests = new[]
        {
            Manifest("A", "B"), Manifest("B", "C"), Manifest("C"),
            Manifest("D", "Missing"), Manifest("E", "D"),
            Manifest("F", "G"), Manifest("G", "F"),
        }.ToDictionary(m => m.Id);
        var errors = new Dictionary<string, Exception>();

        var order = DependencyResolver.GetLoadOrder(manifests, errors);

        // Only the valid chain is ordered, with each dependency ahead of its dependent: C, B, A.
        Assert.Equal(["C", "B", "A"], order);
        // E fails only because D failed, so failures spread to dependents.
        Assert.Equal(["D", "E", "F", "G"], errors.Keys.Order());
        Assert.Contains("Missing", errors["D"].Message);
        Assert.Contains("D", errors["E"].Message);
        // The cycle message may sit on F, on G or on G's inner exception, so all three are joined
        // before searching.
        Assert.Contains("循环依赖", errors["F"].Message + errors["G"].Message + errors["G"].InnerException?.Message);
    }
}
