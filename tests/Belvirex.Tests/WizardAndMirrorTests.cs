/*
 * Drives the mirror settings tab and two welcome-wizard steps, and checks what each writes to
 * Settings/Mirror.json under the storage folder and to the static BelvirexMirror maps. The mirror
 * tab test adds, edits, reloads, removes and clears entries. The path step test checks which
 * storage paths are written to belvirex-path.json and what a fresh load of BelvirexPath then
 * reads. The mirror step test checks the maps saved on Next, and tests that change process-wide
 * state put it back in finally blocks.
 */
using System.Net;
using AntDesign;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Components.Pages.WelcomePage;
using Belvirex.Foundation;
using Newtonsoft.Json.Linq;

namespace Belvirex.Tests;

public class WizardAndMirrorTests
{
    /// <summary>
    /// The file is read from disk on every call, so each assertion sees what had been saved at that
    /// moment.
    /// </summary>
    private static JObject SavedMirrors() =>
        JObject.Parse(File.ReadAllText(Path.Combine(BelvirexPath.StorageFolderPath, "Settings", "Mirror.json")));

    /// <summary>
    /// AntDesign's Input takes the typed value on input and reports it on change, as a browser sends them.
    /// </summary>
    private static void Commit(AngleSharp.Dom.IElement input, string value)
    {
        input.Input(value);
        input.Change(value);
    }

    [Fact]
    public async Task MirrorTabAddsRenamesRemovesAndClears_EachSaved()
    {
        await using var context = TestHost.CreateContext();
        var tab = context.Render<MirrorSettingsTab>();

        // Adding a mapping and adding a variable each save at once. The new mapping starts as
        // example.com mapped to mirror.example.com.
        tab.FindAll("button").Single(b => b.TextContent.Contains("添加映射")).Click();
        await tab.FindAll("button").Single(b => b.TextContent.Contains("添加环境变量")).ClickAsync(new());
        Assert.Equal("https://mirror.example.com", SavedMirrors()["UrlMap"]!["https://example.com"]!.ToString());

        // These commits rename the new mapping's key and set NEW_VARIABLE's value. The mapping
        // keeps its value under the renamed key.
        Commit(tab.Find("input[placeholder='原始地址']"), "https://pypi.org");
        Commit(tab.Find("input[placeholder='变量值']"), "https://mirror.example.com/simple");
        Assert.Equal("https://mirror.example.com", BelvirexMirror.MirrorUrlMap["https://pypi.org"]);
        Assert.Equal("https://mirror.example.com/simple", SavedMirrors()["EnvironmentVariables"]!["NEW_VARIABLE"]!.ToString());

        // A new tab reads the saved maps back.
        var reloaded = context.Render<MirrorSettingsTab>();
        Assert.Equal("https://pypi.org", reloaded.Find("input[placeholder='原始地址']").GetAttribute("value"));

        // The first small danger button removes the first mapping and leaves the variables alone.
        await reloaded.FindAll("button.ant-btn-dangerous.ant-btn-sm")[0].ClickAsync(new());
        Assert.Empty(SavedMirrors()["UrlMap"]!);
        Assert.NotEmpty(SavedMirrors()["EnvironmentVariables"]!);

        // Clearing empties the variables both in memory and on disk.
        await reloaded.FindAll("button").Single(b => b.TextContent.Contains("清空镜像")).ClickAsync(new());
        Assert.Empty(BelvirexMirror.MirrorEnvironmentVariables);
        Assert.Empty(SavedMirrors()["EnvironmentVariables"]!);
    }

    [Fact]
    public async Task PathStepRefusesNonAsciiAndSavesAsciiForTheNextStart_ABlankPathMeaningTheDefault()
    {
        // The file sits beside the test binaries and is rewritten with its original text
        // afterwards, so later tests start from the same path settings.
        var settingsFile = Path.Combine(AppContext.BaseDirectory, "belvirex-path.json");
        var original = File.ReadAllText(settingsFile);
        try
        {
            await using var context = TestHost.CreateContext();
            var step = context.Render<PathSetup>();
            // The edit box only shows for a non-ASCII folder, which this run's folders are not, so the
            // step's save is driven as its button would.
            void Save(string path) => step.InvokeAsync(() =>
            {
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                typeof(PathSetup).GetField("newStoragePath", flags)!.SetValue(step.Instance, path);
                typeof(PathSetup).GetMethod("SaveStoragePath", flags)!.Invoke(step.Instance, null);
            });

            // A non-ASCII path is refused, so the file stays exactly as it was.
            Save("/数据");
            Assert.Equal(original, File.ReadAllText(settingsFile));

            // The next start reads the folders afresh, as a new load of the program does.
            static string NextStartStorage()
            {
                // A new collectible load context loads the assembly again, so BelvirexPath's
                // static state is worked out anew from the saved file instead of reusing this
                // process's cached value.
                var next = new System.Runtime.Loader.AssemblyLoadContext(null, true);
                var pathType = next.LoadFromAssemblyPath(typeof(BelvirexPath).Assembly.Location).GetType(typeof(BelvirexPath).FullName!)!;
                return (string)pathType.GetProperty(nameof(BelvirexPath.StorageFolderPath))!.GetValue(null)!;
            }
            var asciiPath = Path.Combine(TestHost.RootFolder, "NextStorage");
            Save(asciiPath);
            Assert.Equal(asciiPath, NextStartStorage());

            // A blank path stands for the default, which is Storage under the program's base
            // folder.
            Save("");
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Storage"), NextStartStorage());
        }
        finally
        {
            File.WriteAllText(settingsFile, original);
        }
    }

    [Fact]
    public async Task MirrorStepSavesTheChosenMirrorsOnNext()
    {
        // Copies of the static maps, put back in the finally block because the step overwrites
        // them.
        var urlMap = BelvirexMirror.MirrorUrlMap.ToDictionary();
        var variables = BelvirexMirror.MirrorEnvironmentVariables.ToDictionary();
        // The step's GitHub speed test asks public hosts; a refusing proxy keeps it on this machine.
        var proxy = HttpClient.DefaultProxy;
        // Requests go to this loopback proxy and fail, so no GitHub host is reached.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            await using var context = TestHost.CreateContext();
            var advanced = false;
            var step = context.Render<MirrorSetup>(p => p.Add(s => s.OnNextStep, () => advanced = true));
            // The re-test label showing means the first speed test has finished.
            step.WaitForAssertion(() => Assert.Contains("重新测速", step.Markup));

            // All mirrors start on; PyPI is switched off, and GitHub, with no host reached, maps nothing.
            step.FindComponents<Switch>()[0].Find("button").Click();
            await step.FindAll("button").Single(b => b.TextContent.Contains("下一步")).ClickAsync(new());

            Assert.True(advanced);
            // Only the PyTorch mapping is left, because PyPI is off and GitHub mapped nothing. The
            // environment variables are therefore empty as well.
            Assert.Equal(new Dictionary<string, string>
            {
                ["--index-url https://download.pytorch.org/whl/cu128"] = "--find-links https://mirrors.aliyun.com/pytorch-wheels/cu128",
            }, SavedMirrors()["UrlMap"]!.ToObject<Dictionary<string, string>>());
            Assert.Empty(SavedMirrors()["EnvironmentVariables"]!);
        }
        finally
        {
            // Restoring the proxy and both maps keeps other tests from inheriting this test's
            // mirrors.
            HttpClient.DefaultProxy = proxy;
            BelvirexMirror.SetMirrorUrlMap(urlMap);
            BelvirexMirror.SetMirrorEnvironmentVariables(variables);
        }
    }
}
