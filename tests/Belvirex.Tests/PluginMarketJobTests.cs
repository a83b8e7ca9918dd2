/*
 * Runs the plug-in market's jobs end to end against a TestMarket: installing and uninstalling from
 * the cart, switching versions in the detail view, the welcome wizard's preset install, the
 * startup update overlay, and the upgrade button with rollback. Start creates a market, a context
 * and the PluginSystem, and first makes sure the shared build exists. Release then packs each
 * version's sources together with that build, and Add publishes the zips on the market. Cleanup
 * uninstalls every package, deletes the cached zips and disposes the context and market, so the
 * next test starts with none of these plug-ins.
 */
using System.IO.Compression;
using Belvirex.Components.Overlay;
using Belvirex.Components.Pages.WelcomePage;
using Belvirex.Components.Shared.Plugins;
using Belvirex.Framework;
using Belvirex.PluginMarket;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using Newtonsoft.Json;

namespace Belvirex.Tests;

/// <summary>
/// The market's jobs end to end: install, switch, upgrade and uninstall load and unload real plug-ins.
/// All test plug-ins share one build of a tiny project; each release zip carries it, so only the first
/// install of a run builds.
/// </summary>
public class PluginMarketJobTests
{
    /// <summary>
    /// Output files of the one real build, keyed by file name; it stays null until EnsureBuilt runs
    /// and is then kept for the rest of the process.
    /// </summary>
    private static Dictionary<string, byte[]>? build;

    /// <summary>
    /// Each release's files as UTF-8 bytes: a manifest with the given ID and version, a minimal
    /// project and one class.
    /// </summary>
    private static Dictionary<string, byte[]> Sources(string id, string version) => new Dictionary<string, string>
    {
        ["manifest.json"] = JsonConvert.SerializeObject(new { Id = id, Version = version }),
        ["Tiny.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>",
        ["Tiny.cs"] = "namespace Tiny; public class Marker { }",
    }.ToDictionary(f => f.Key, f => Encoding.UTF8.GetBytes(f.Value));

    /// <summary>
    /// The sources with the shared build, whose copied manifest names this version as built.
    /// </summary>
    private static byte[] Release(string id, string version)
    {
        var files = Sources(id, version);
        foreach (var (name, content) in build!)
            files["bin/" + name] = name == "manifest.json" ? files["manifest.json"] : content;
        return TestMarket.Zip(files);
    }

    /// <summary>
    /// Builds the tiny plug-in once through the real sync and keeps its build folder.
    /// </summary>
    private static void EnsureBuilt(BunitContext context)
    {
        // The build is shared across tests, so only the first call pays for it.
        if (build != null)
            return;
        var pluginContext = context.Services.GetRequiredService<Belvirex.PluginContext.PluginContext>();
        var folder = pluginContext.GetPluginDirectoryPath("Test.Market.Build");
        // Unpacks the sources into a plug-in folder, overwriting leftovers from an earlier run, so
        // the real sync compiles them.
        ZipFile.ExtractToDirectory(new MemoryStream(TestMarket.Zip(Sources("Test.Market.Build", "1.0.0"))), folder, true);
        try
        {
            Assert.Empty(pluginContext.SyncPluginEnvironment().Failed);
            build = Directory.GetFiles(Path.Combine(folder, "bin")).ToDictionary(Path.GetFileName, File.ReadAllBytes)!;
        }
        finally
        {
            // The temporary plug-in is always removed, and a second sync unloads it, even when the
            // build fails.
            Directory.Delete(folder, true);
            pluginContext.SyncPluginEnvironment();
        }
    }

    private static (TestMarket Market, BunitContext Context, PluginSystem Plugins) Start()
    {
        var market = new TestMarket();
        var context = market.CreateContext();
        EnsureBuilt(context);
        return (market, context, context.Services.GetRequiredService<PluginSystem>());
    }

    /// <summary>
    /// Every listed version gets a release zip built from the shared build, dated now.
    /// </summary>
    private static PluginPackage Add(TestMarket market, string id, params string[] versions) =>
        market.Add(id, DateTime.Now, versions.Select(v => (v, (byte[]?)Release(id, v))).ToArray());

    /// <summary>
    /// Release 1.0.0 loads; 1.3.0 unpacks but cannot load, as its folder has no project.
    /// </summary>
    private static PluginPackage AddBroken(TestMarket market)
    {
        var package = Add(market, NewId(), "1.0.0");
        package.Releases!["1.3.0"] = new PluginRelease { Date = DateTime.Now, File = market.BaseUrl + $"zips/{package.Id}-1.3.0.zip" };
        market.Files[$"zips/{package.Id}-1.3.0.zip"] = TestMarket.ManifestZip(package.Id, "1.3.0");
        return package;
    }

    /// <summary>
    /// Eight hex characters of a GUID keep package IDs unique per test.
    /// </summary>
    private static string NewId() => "Test.Market." + Guid.NewGuid().ToString("N")[..8];

    private static bool IsLoaded(BunitContext context, string id) =>
        context.Services.GetRequiredService<Belvirex.PluginContext.PluginContext>().CurrentPluginLoadContexts.ContainsKey(id);

    private static async Task Cleanup(TestMarket market, BunitContext context, PluginSystem plugins)
    {
        // Uninstalls first, then deletes each package's cached zips by ID prefix, and only then
        // disposes the context and the market.
        await plugins.UninstallPlugins(market.Packages);
        foreach (var package in market.Packages)
            foreach (var zip in Directory.GetFiles(plugins.PluginMarket.PluginPackagesCacheDirectory, package.Id + "-*"))
                File.Delete(zip);
        await context.DisposeAsync();
        market.Dispose();
    }

    [Fact]
    public async Task CartInstallsTheLatestVersionsThenUninstallsThem()
    {
        var (market, context, plugins) = Start();
        try
        {
            // The checks below expect the cart to install 1.1.0 for this package, not 2.0.0.
            var first = Add(market, NewId(), "1.0.0", "1.1.0", "2.0.0");
            var second = Add(market, NewId(), "1.0.0");
            // The market's package list is fetched before the cart is used.
            await plugins.SyncOnlinePluginPackages();

            var cart = context.Render<PluginCartView>(p => p.Add(c => c.CartItems, [first, second]));
            // The button label counts the cart items, here 安装 (2).
            cart.FindAll("button").First(b => b.TextContent.Contains("安装 (2)")).Click();
            // The cart empties once the batch is done.
            cart.WaitForAssertion(() => Assert.Contains("购物车为空", cart.Markup), TimeSpan.FromSeconds(60));
            Assert.True(IsLoaded(context, first.Id) && IsLoaded(context, second.Id));
            Assert.Equal("1.1.0", plugins.GetInstalledVersion(first.Id));
            Assert.Equal("1.0.0", plugins.GetInstalledVersion(second.Id));

            // The same two packages in a new cart now offer 卸载 (2).
            cart = context.Render<PluginCartView>(p => p.Add(c => c.CartItems, [first, second]));
            cart.FindAll("button").First(b => b.TextContent.Contains("卸载 (2)")).Click();
            cart.WaitForAssertion(() => Assert.Contains("购物车为空", cart.Markup), TimeSpan.FromSeconds(60));
            Assert.False(plugins.IsInstalled(first.Id) || plugins.IsInstalled(second.Id));
            Assert.False(IsLoaded(context, first.Id) || IsLoaded(context, second.Id));
        }
        finally
        {
            await Cleanup(market, context, plugins);
        }
    }

    [Fact]
    public async Task DetailSwitchesToAnotherVersionReplacingTheFolder()
    {
        var (market, context, plugins) = Start();
        try
        {
            var package = Add(market, NewId(), "1.0.0", "1.1.0");
            await plugins.SyncOnlinePluginPackages();
            await plugins.InstallPlugins([new(package, "1.1.0")]);
            var stray = Path.Combine(context.Services.GetRequiredService<Belvirex.PluginContext.PluginContext>().GetPluginDirectoryPath(package.Id), "stray.txt");
            // A file found only in the old folder shows whether switching replaces the whole
            // folder or merely overwrites files.
            File.WriteAllText(stray, "only in the old folder");

            var detail = context.Render<PluginDetailView>(p => p.Add(d => d.PluginPackage, package));
            // With 1.1.0 installed, only one version offers 切换到此版本, and the check expects it to
            // lead to 1.0.0.
            Assert.Single(detail.FindAll("button").Where(b => b.TextContent.Contains("切换到此版本")));
            detail.FindAll("button").First(b => b.TextContent.Contains("切换到此版本")).Click();
            // Waits until loading ends and the installed version reads 1.0.0.
            detail.WaitForAssertion(() =>
            {
                Assert.DoesNotContain("ant-btn-loading", detail.Markup);
                Assert.Equal("1.0.0", plugins.GetInstalledVersion(package.Id));
            }, TimeSpan.FromSeconds(60));
            Assert.True(IsLoaded(context, package.Id));
            Assert.False(File.Exists(stray));
        }
        finally
        {
            await Cleanup(market, context, plugins);
        }
    }

    [Fact]
    public async Task WizardPresetStepInstallsTheRecommendedPluginsTheMarketHas()
    {
        var (market, context, plugins) = Start();
        try
        {
            Add(market, "Belvirex.Function.Todo", "1.0.0");
            Add(market, NewId(), "1.0.0");

            var step = context.Render<PresetDownload>();
            step.WaitForAssertion(() => Assert.Single(step.FindAll(".plugin-check-item")), TimeSpan.FromSeconds(30));
            step.FindAll("button").First(b => b.TextContent.Contains("一键安装")).Click();
            step.WaitForAssertion(() => Assert.Contains("共安装 1 个插件", step.Markup), TimeSpan.FromSeconds(60));
            Assert.True(IsLoaded(context, "Belvirex.Function.Todo"));
        }
        finally
        {
            await Cleanup(market, context, plugins);
        }
    }

    [Fact]
    public async Task StartUpOverlayUpgradesForcedPluginsAndOffersTheOthers()
    {
        var (market, context, plugins) = Start();
        try
        {
            var forced = Add(market, NewId(), "1.1.0", "2.0.0");
            var optional = Add(market, NewId(), "1.0.0", "1.2.0");
            await plugins.SyncOnlinePluginPackages();
            // Installs forced at 2.0.0 and optional at 1.0.0; the overlay's checkboxes come in
            // that order.
            await plugins.InstallPlugins([new(forced, "2.0.0"), new(optional, "1.0.0")]);

            var overlay = context.Render<UpdateNotificationOverlay>();
            var items = overlay.FindComponents<AntDesign.Checkbox>();
            // The forced entry is ticked and disabled, while the optional one is left unticked and
            // can be changed.
            Assert.Equal([true, false], items.Select(i => i.Instance.Disabled));
            Assert.Equal([true, false], items.Select(i => i.Instance.Value));
            Assert.Contains("必须升级", overlay.Markup);

            overlay.FindAll("button").First(b => b.TextContent.Contains("一键升级")).Click();
            // The modal closes once the batch is done.
            overlay.WaitForAssertion(() => Assert.DoesNotContain("一键升级", overlay.Markup), TimeSpan.FromSeconds(60));
            // After the batch, forced reads 1.1.0 and optional stays at 1.0.0, since it was not
            // ticked.
            Assert.Equal("1.1.0", plugins.GetInstalledVersion(forced.Id));
            Assert.Equal("1.0.0", plugins.GetInstalledVersion(optional.Id));
            Assert.True(IsLoaded(context, forced.Id));
        }
        finally
        {
            await Cleanup(market, context, plugins);
        }
    }

    [Fact]
    public async Task UpgradeButtonCountsUpdatesAndFailedUpgradeRollsBack()
    {
        var (market, context, plugins) = Start();
        try
        {
            var good = Add(market, NewId(), "1.0.0", "1.1.0");
            var broken = AddBroken(market);
            await plugins.SyncOnlinePluginPackages();
            await plugins.InstallPlugins([new(good, "1.0.0"), new(broken, "1.0.0")]);

            var button = context.Render<PluginUpgradeButton>();
            // Both installed plug-ins have a newer release, 1.1.0 and 1.3.0, so the badge counts
            // 2.
            Assert.Equal(2, button.FindComponent<AntDesign.Badge>().Instance.Count);
            await button.FindAll("button").First(b => b.TextContent.Contains("一键升级")).ClickAsync(new());
            // The first click brings up a second 一键升级 button, and clicking the last one starts the
            // batch.
            button.FindAll("button").Last(b => b.TextContent.Contains("一键升级")).Click();
            // The error shows once the batch failed; the rollback to the old versions then runs.
            button.WaitForAssertion(() => Assert.Contains("加载失败", button.Markup), TimeSpan.FromSeconds(60));
            button.WaitForAssertion(() => Assert.DoesNotContain("回滚中", button.Markup), TimeSpan.FromSeconds(60));
            // Both plug-ins are back at 1.0.0 and loaded, including the good one whose 1.1.0 would
            // have loaded: one failure rolls back the whole batch.
            Assert.Equal("1.0.0", plugins.GetInstalledVersion(good.Id));
            Assert.Equal("1.0.0", plugins.GetInstalledVersion(broken.Id));
            Assert.True(IsLoaded(context, good.Id) && IsLoaded(context, broken.Id));
        }
        finally
        {
            await Cleanup(market, context, plugins);
        }
    }
}
