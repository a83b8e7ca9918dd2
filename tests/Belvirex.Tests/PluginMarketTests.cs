/*
 * Runs the plug-in market against a local HTTP server. TestMarket serves a JSON index of the
 * packages it was given, plus their release zips, and points a test host's configuration at that
 * index. Each test adds packages, syncs PluginSystem with the market, then checks one of three
 * things: listing and filtering in PluginMarketTab, the version rules against the client's major
 * version, or that a failed install keeps the installed version. An installed plug-in is faked by
 * unpacking a manifest-only zip into its plug-in folder, and the test deletes that folder
 * afterwards.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using AntDesign;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Framework;
using Belvirex.PluginMarket;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Belvirex.Tests;

/// <summary>
/// A market on 127.0.0.1: its index lists Packages, and every release file is served from Files.
/// </summary>
public sealed class TestMarket : IDisposable
{
    /// <summary>
    /// Dispose closes this listener, which makes the pending GetContextAsync throw and so ends the
    /// Serve loop.
    /// </summary>
    private readonly HttpListener listener = new();
    /// <summary>
    /// The index is serialized from this list on every request, so packages added or edited after
    /// construction show up on the next sync.
    /// </summary>
    public readonly List<PluginPackage> Packages = [];
    /// <summary>
    /// Keys are paths relative to BaseUrl without a leading slash, such as zips/{id}-1.0.0.zip.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = [];
    public string BaseUrl { get; }

    public TestMarket()
    {
        // Paths are appended to BaseUrl with no separator, both here and in CreateContext, so the
        // returned URL is expected to end in a slash.
        BaseUrl = TestHost.StartOnLoopback(listener);
        // The serve loop runs in the background, and its task is discarded rather than awaited.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, the wait fails and the loop returns without reporting
            // anything.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            // The leading slash is dropped so the path matches the Files keys, and index.json is
            // answered from Packages instead.
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            var body = path == "index.json" ? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Packages)) : Files.GetValueOrDefault(path);
            // Unknown paths, including releases added with a null zip, get a 404 with an empty
            // body.
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                await context.Response.OutputStream.WriteAsync(body);
            // Closing the response sends it, so the client is not left waiting.
            context.Response.Close();
        }
    }

    /// <summary>
    /// A package whose releases are served from zips/ (a null zip is listed but answers 404).
    /// </summary>
    public PluginPackage Add(string id, DateTime date, params (string Version, byte[]? Zip)[] releases)
    {
        // Every release URL points at zips/{id}-{version}.zip under BaseUrl whether or not a zip
        // was given, and all releases share the one date.
        var package = new PluginPackage
        {
            Id = id, Name = id, Author = "测试作者", Description = "测试插件", Tags = ["测试"],
            Releases = releases.ToDictionary(r => r.Version, r => new PluginRelease { Date = date, Note = "说明", File = $"{BaseUrl}zips/{id}-{r.Version}.zip" }),
        };
        foreach (var (version, zip) in releases.Where(r => r.Zip != null))
            Files[$"zips/{id}-{version}.zip"] = zip!;
        // Calling Add with no releases gives an empty Releases map, and the market tab leaves such
        // a package out.
        Packages.Add(package);
        return package;
    }

    /// <summary>
    /// Registers a singleton IConfiguration whose Belvirex:PluginMarketUrl is this server's
    /// index.json, so services resolved from the context see this market.
    /// </summary>
    public BunitContext CreateContext()
    {
        var context = TestHost.CreateContext();
        // AutoComplete measures its input on first render; loose interop would hand it null.
        context.JSInterop.Setup<AntDesign.JsInterop.HtmlElement>(_ => true).SetResult(new());
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Belvirex:PluginMarketUrl"] = BaseUrl + "index.json" }).Build());
        return context;
    }

    /// <summary>
    /// Each key becomes an entry name. The archive is disposed before ToArray so its central
    /// directory has been written; reading the buffer earlier would give an incomplete zip.
    /// </summary>
    public static byte[] Zip(Dictionary<string, byte[]> files)
    {
        var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, content) in files)
                using (var entry = archive.CreateEntry(name).Open())
                    entry.Write(content);
        return buffer.ToArray();
    }

    /// <summary>
    /// A plug-in folder as a zip: only its manifest, enough for what is read without loading it.
    /// </summary>
    public static byte[] ManifestZip(string id, string version) =>
        Zip(new() { ["manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Id = id, Version = version })) });

    /// <summary>
    /// Closing the listener stops Serve and releases the port.
    /// </summary>
    public void Dispose() => listener.Close();
}

public class PluginMarketTests
{
    /// <summary>
    /// Eight hex digits of a new GUID keep package ids from different tests and runs apart.
    /// </summary>
    private static string NewId() => "Test.Market." + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Package names in render order, read from the .plugin-name elements.
    /// </summary>
    private static string[] Listed(IRenderedComponent<PluginMarketTab> tab) =>
        tab.FindAll(".plugin-name").Select(e => e.TextContent.Trim()).ToArray();

    /// <summary>
    /// Puts a plug-in folder with only its manifest in place, as an installed plug-in looks on disk.
    /// </summary>
    private static string PlaceManifest(BunitContext context, string id, string version)
    {
        // The folder is where PluginContext keeps the plug-in with this id, and extraction
        // overwrites any files already there.
        var folder = context.Services.GetRequiredService<Belvirex.PluginContext.PluginContext>().GetPluginDirectoryPath(id);
        ZipFile.ExtractToDirectory(new MemoryStream(TestMarket.ManifestZip(id, version)), folder, true);
        return folder;
    }

    /// <summary>
    /// Three packages with different dates: the one with no releases must be hidden, and the others
    /// are sorted newest first. The sync runs before rendering so the tab starts with the market's
    /// packages.
    /// </summary>
    [Fact]
    public async Task MarketTabListsNewestFirstAndFiltersByTextAndAuthor()
    {
        using var market = new TestMarket();
        var older = market.Add(NewId(), new DateTime(2026, 1, 1), ("1.0.0", null));
        var newer = market.Add(NewId(), new DateTime(2026, 5, 1), ("1.0.0", null));
        // The author change still reaches the index, because the index is serialized when the
        // later sync requests it.
        newer.Author = "另一位作者";
        market.Add(NewId(), new DateTime(2026, 9, 1));
        await using var context = market.CreateContext();
        await context.Services.GetRequiredService<PluginSystem>().SyncOnlinePluginPackages();

        var tab = context.Render<PluginMarketTab>();
        // The package without releases is not listed.
        Assert.Equal([newer.Name, older.Name], Listed(tab));

        // Typing the start of the second author's name into the AutoComplete narrows the list to
        // that author's package. Clearing it afterwards restores the full list for the search
        // step.
        await tab.InvokeAsync(() => tab.FindComponent<AutoComplete<string>>().Instance.OnInput.InvokeAsync(new ChangeEventArgs { Value = "另一" }));
        Assert.Equal([newer.Name], Listed(tab));
        await tab.InvokeAsync(() => tab.FindComponent<AutoComplete<string>>().Instance.OnInput.InvokeAsync(new ChangeEventArgs { Value = "" }));

        // The search box takes its value through ValueChanged before OnSearch fires, as typing and
        // then searching would. Searching by id matches only older.
        var search = tab.FindComponent<Search>().Instance;
        await tab.InvokeAsync(() => search.ValueChanged.InvokeAsync(older.Id));
        await tab.InvokeAsync(() => search.OnSearch.InvokeAsync(older.Id));
        Assert.Equal([older.Name], Listed(tab));
    }

    /// <summary>
    /// Clicking a tag filters to its package. After a sync changes only the tag's letter case, the
    /// selection has to carry over to the new spelling.
    /// </summary>
    [Fact]
    public async Task MarketTabKeepsATagSelectedWhenASyncRespellsIt()
    {
        using var market = new TestMarket();
        var tagged = market.Add(NewId(), DateTime.Now, ("1.0.0", null));
        tagged.Tags = ["Voice"];
        market.Add(NewId(), DateTime.Now, ("1.0.0", null));
        await using var context = market.CreateContext();
        var plugins = context.Services.GetRequiredService<PluginSystem>();
        await plugins.SyncOnlinePluginPackages();
        var tab = context.Render<PluginMarketTab>();
        // Matches on the end of the text so a tag still matches when a mark is shown before its
        // label. The match is case-sensitive, so Voice and voice are told apart.
        AngleSharp.Dom.IElement Tag(string text) => tab.FindAll(".ant-tag").Single(t => t.TextContent.Trim().EndsWith(text));

        await Tag("Voice").ClickAsync(new());
        Assert.Equal([tagged.Name], Listed(tab));

        // Only the case changes, so the tab has to recognise the old selection without regard to
        // case.
        tagged.Tags = ["voice"];
        await plugins.SyncOnlinePluginPackages();
        tab.Render();
        // The selection shows on the new spelling, and the next click excludes the tag.
        Assert.DoesNotContain("dashed", Tag("voice").GetAttribute("style"));
        await Tag("voice").ClickAsync(new());
        Assert.Equal("✕ voice", Tag("voice").TextContent.Trim());
        Assert.DoesNotContain(tagged.Name, Listed(tab));
    }

    /// <summary>
    /// The client is 1.0.0, so only major-1 releases are compatible. For mixed the latest is
    /// 1.10.0, which means versions compare by number and not by text (1.10.0 beats 1.9.0).
    /// onlyNewMajor has no compatible release, so its latest is null.
    /// </summary>
    [Fact]
    public async Task VersionRulesFollowTheClientMajorAndTheInstalledVersion()
    {
        using var market = new TestMarket();
        var mixed = market.Add(NewId(), DateTime.Now, ("0.9.0", null), ("1.9.0", null), ("1.10.0", null), ("2.0.0", null));
        var onlyNewMajor = market.Add(NewId(), DateTime.Now, ("2.0.0", null));
        var forced = market.Add(NewId(), DateTime.Now, ("1.0.0", null), ("2.0.0", null));
        var current = market.Add(NewId(), DateTime.Now, ("1.10.0", null));
        using var context = market.CreateContext();
        var plugins = context.Services.GetRequiredService<PluginSystem>();
        await plugins.SyncOnlinePluginPackages();
        // Installed versions: mixed at 1.9.0, behind 1.10.0; onlyNewMajor at 0.5.0, with nothing
        // compatible to move to; forced at 2.0.0, incompatible but with 1.0.0 available; current
        // at 1.10.0, already the latest.
        var folders = new[]
        {
            PlaceManifest(context, mixed.Id, "1.9.0"), PlaceManifest(context, onlyNewMajor.Id, "0.5.0"),
            PlaceManifest(context, forced.Id, "2.0.0"), PlaceManifest(context, current.Id, "1.10.0"),
        };
        try
        {
            Assert.Equal("1.0.0", plugins.ClientVersion);
            // Compatibility goes by major version alone: 1.99 passes despite having two parts,
            // while 0.9.0 and 2.0.0 fail.
            Assert.True(plugins.IsClientCompatible("1.99"));
            Assert.False(plugins.IsClientCompatible("2.0.0"));
            Assert.False(plugins.IsClientCompatible("0.9.0"));

            Assert.Equal("1.10.0", plugins.GetLatestVersion(mixed));
            Assert.Null(plugins.GetLatestVersion(onlyNewMajor));

            Assert.True(plugins.HasUpdate(mixed));
            // forced counts as having an update even though its only compatible release, 1.0.0, is
            // lower than the installed 2.0.0.
            Assert.True(plugins.HasUpdate(forced));
            Assert.False(plugins.HasUpdate(current));
            Assert.False(plugins.HasUpdate(onlyNewMajor));
            // A freshly added package that is not installed reports no update.
            Assert.False(plugins.HasUpdate(market.Add(NewId(), DateTime.Now, ("1.0.0", null))));

            // Installed and incompatible, with a compatible release to go to.
            Assert.Equal([forced.Id], plugins.GetForceUpgradedPlugins().Select(p => p.Id).Where(market.Packages.Select(p => p.Id).Contains));
        }
        finally
        {
            // Removing the placed folders keeps later tests from seeing these plug-ins as
            // installed.
            foreach (var folder in folders)
                Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Release 1.0.0 has no file, so its download answers 404. Release 1.1.0 downloads but is not a
    /// zip. Both installs must throw and leave the placed 0.1.0 manifest as the installed version.
    /// </summary>
    [Fact]
    public async Task FailedDownloadOrUnpackLeavesTheInstalledVersion()
    {
        using var market = new TestMarket();
        var package = market.Add(NewId(), DateTime.Now, ("1.0.0", null), ("1.1.0", Encoding.UTF8.GetBytes("not a zip")));
        using var context = market.CreateContext();
        var plugins = context.Services.GetRequiredService<PluginSystem>();
        await plugins.SyncOnlinePluginPackages();
        var folder = PlaceManifest(context, package.Id, "0.1.0");
        try
        {
            // The 404 surfaces as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => plugins.InstallPlugins([new(package, "1.0.0")]));
            Assert.Equal("0.1.0", plugins.GetInstalledVersion(package.Id));

            // ThrowsAnyAsync also accepts subclasses of InvalidDataException raised while
            // unpacking.
            await Assert.ThrowsAnyAsync<InvalidDataException>(() => plugins.InstallPlugins([new(package, "1.1.0")]));
            Assert.Equal("0.1.0", plugins.GetInstalledVersion(package.Id));
            // The broken zip is not kept as a cached release.
            Assert.Empty(Directory.GetFiles(plugins.PluginMarket.PluginPackagesCacheDirectory, package.Id + "*"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
