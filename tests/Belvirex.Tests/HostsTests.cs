using System.Net;
using System.Text;
using AntDesign;
using Belvirex.Components.Overlay;
using Belvirex.Components.Pages.SystemManagement;
using Belvirex.Components.Pages.WelcomePage;
using Belvirex.Components.Services;
using Belvirex.Foundation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Belvirex.Tests;

/// <summary>
/// The jobs that rest on outside hosts: start at logon (schtasks), the update feed and installer, the
/// environment installers. Downloads come from an HTTP server on 127.0.0.1 in the test; the programs the
/// code asks are the test's own scripts, put first on PATH.
/// </summary>
public sealed class HostsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, server and
    /// bUnit context, and marker files never leak between tests.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(TestHost.RootFolder, "hosts-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? originalPath = Environment.GetEnvironmentVariable("PATH");
    private readonly TestServer server = new();
    private readonly BunitContext context = TestHost.CreateContext();

    /// <summary>
    /// The ':' separator and the prepend make the scripts in folder shadow any real program of the
    /// same name for as long as the test runs.
    /// </summary>
    public HostsTests() => Environment.SetEnvironmentVariable("PATH", folder + ":" + originalPath);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // PATH and ClientEnvironment.Configuration are process-wide, so they are put back before
        // later tests run.
        Environment.SetEnvironmentVariable("PATH", originalPath);
        ClientEnvironment.Configuration = null;
        server.Dispose();
        await context.DisposeAsync();
    }

    [Fact]
    public async Task StartAtLogon_SwitchCreatesAndDeletesTheTask_AndStaysPutWhenSchtasksFails()
    {
        // Keeps the task's name in a file; fails while the "deny" file exists, as without admin rights.
        Program("schtasks", $$"""
            echo "$*" >> {{folder}}/schtasks.log
            [ -e {{folder}}/deny ] && { echo "ERROR: Access is denied." >&2; exit 1; }
            case "$1" in
              /query) [ -e {{folder}}/task ] && echo '"\Belvirex","N/A","Ready"' || exit 1 ;;
              /create) echo "$5" > {{folder}}/task ;;
              /delete) rm {{folder}}/task ;;
            esac
            """);
        // The switch is checked while the fake schtasks /query finds the task file, so this first
        // render must show it off.
        var tab = context.Render<OverviewTab>();
        var isOn = () => tab.FindComponent<Switch>().Find("button").ClassList.Contains("ant-switch-checked");
        Assert.False(isOn());

        await tab.FindComponent<Switch>().Find("button").ClickAsync(new());
        Assert.True(isOn());
        // The fake /create stores its fifth argument, so this checks that the app path is passed
        // quoted in that position.
        Assert.Equal($"\"{BelvirexPath.AppPath}\"", File.ReadAllText(Path.Combine(folder, "task")).Trim());
        Assert.Contains("/sc onlogon", File.ReadAllText(Path.Combine(folder, "schtasks.log")));

        // While the deny file exists, every schtasks call exits 1, so the toggle fails and the
        // switch and the task must both stay as they were.
        File.WriteAllText(Path.Combine(folder, "deny"), "");
        await tab.FindComponent<Switch>().Find("button").ClickAsync(new());
        Assert.True(isOn());
        Assert.True(File.Exists(Path.Combine(folder, "task")));

        File.Delete(Path.Combine(folder, "deny"));
        await tab.FindComponent<Switch>().Find("button").ClickAsync(new());
        Assert.False(isOn());
        Assert.False(File.Exists(Path.Combine(folder, "task")));
        // A fresh tab asks schtasks and finds the switch off.
        Assert.DoesNotContain("ant-switch-checked", context.Render<OverviewTab>().FindComponent<Switch>().Markup);
    }

    [Fact]
    public void UpdateCheck_OnTheOverview_ShowsTheNewestVersionOnlyWhenNewer_AndNoneFromABadFeed()
    {
        UseSettings();
        var tab = context.Render<OverviewTab>();
        // Each click of the check button costs one feed request. Waiting for the exact request
        // count and for the in-progress text to go away means the result being read comes from
        // this check, not the previous one.
        void Check(int requests)
        {
            tab.FindAll("button").Single(b => b.TextContent.Contains("检查更新")).Click();
            tab.WaitForAssertion(() => Assert.True(server.Requests == requests && !tab.Markup.Contains("正在检查更新")));
        }

        // A feed without a download address offers nothing to upgrade to.
        server.Files["/feed.json"] = Encoding.UTF8.GetBytes("""{"version":"3.0.0","releaseNotes":""}""");
        // With no downloadUrl, even a higher version like 3.0.0 must leave only the check button
        // and offer no upgrade.
        Check(1);
        Assert.Contains("检查更新", tab.Markup);

        // The test expects 1.0.0 to be no newer than the running version and 1.2.0 to be newer.
        // Only the second makes the latest-version row and the upgrade button appear.
        server.Files["/feed.json"] = Feed("1.0.0", "/setup.exe");
        Check(2);
        Assert.Contains("检查更新", tab.Markup);
        Assert.DoesNotContain("最新版本", tab.Markup);

        server.Files["/feed.json"] = Feed("1.2.0", "/setup.exe");
        Check(3);
        // AntDesign's Descriptions may show an item added after its first render only at its next render.
        tab.Render();
        Assert.Contains("最新版本", tab.Markup);
        Assert.Contains("v1.2.0", tab.Markup);
        Assert.Contains("立即升级", tab.Markup);
    }

    [Fact]
    public async Task Upgrade_FromTheOverview_DownloadsThroughTheMirror_RunsTheInstaller_AndEndsTheProgram_AfterAFailedDownloadGaveTheButtonBack()
    {
        UseSettings();
        // The mirror map is static. A copy is kept so that the finally block can restore it even
        // if an assertion fails.
        var mirrors = BelvirexMirror.MirrorUrlMap.ToDictionary(m => m.Key, m => m.Value);
        // Any download from the github.com prefix is rewritten to server.Url + "/mirror", so the
        // installer is fetched from the local server.
        BelvirexMirror.SetMirrorUrlMap(new Dictionary<string, string>(mirrors) { ["https://github.com"] = server.Url + "/mirror" });
        try
        {
            server.Files["/feed.json"] = Feed("1.1.0", "https://github.com/NORDEFEN/Belvirex/releases/download/v1.1.0/belvirex-setup.exe");
            await context.Services.GetRequiredService<ClientUpgrade>().FetchNewVersion();
            var tab = context.Render<OverviewTab>();

            // The installer is not there yet: the download fails and the button comes back.
            await tab.FindAll("button").Single(b => b.TextContent.Contains("立即升级")).ClickAsync(new());
            tab.WaitForAssertion(() => Assert.Contains("立即升级", tab.Markup));

            // The served path is the mirror prefix followed by the download URL's path after the
            // host, which shows how the mirror rewrite maps the URL.
            server.Files["/mirror/NORDEFEN/Belvirex/releases/download/v1.1.0/belvirex-setup.exe"] = Installer("client", 0);
            // The mirror sends the installer without a length.
            server.Chunked = true;
            tab.FindAll("button").Single(b => b.TextContent.Contains("立即升级")).Click();

            // The installer runs on its own, without a render to wake a render-bound wait.
            var lifetime = context.Services.GetRequiredService<IHostApplicationLifetime>();
            // Success means two things happened: the fake installer ran and touched
            // installed-client, and the host lifetime began stopping the app.
            Assert.True(SpinWait.SpinUntil(() => lifetime.ApplicationStopping.IsCancellationRequested && File.Exists(Path.Combine(folder, "installed-client")), TimeSpan.FromSeconds(10)));
            // The installer is saved in the temp folder under the file name taken from the
            // download URL.
            Assert.True(File.Exists(Path.Combine(BelvirexPath.TempFolderPath, "belvirex-setup.exe")));
        }
        finally
        {
            BelvirexMirror.SetMirrorUrlMap(mirrors);
        }
    }

    [Fact]
    public async Task UpdatePopup_AtStartUp_NamesTheNewVersion_WarnsOfAMajorRise_AndCanWait()
    {
        UseSettings();
        server.Files["/feed.json"] = Feed("2.0.0", "/setup.exe");
        await context.Services.GetRequiredService<ClientUpgrade>().FetchNewVersion();
        var popup = context.Render<UpdateNotificationOverlay>();

        // Version 2.0.0 is a major rise, so the incompatible-update warning must be shown along
        // with the release notes the feed built.
        Assert.Contains("发现新版本 v2.0.0", popup.Markup);
        Assert.Contains("说明 2.0.0", popup.Markup);
        Assert.Contains("此次为非兼容性更新", popup.Markup);
        await popup.FindAll("button").Single(b => b.TextContent.Contains("下次再说")).ClickAsync(new());
        Assert.DoesNotContain("发现新版本", popup.Markup);

        server.Files["/feed.json"] = Feed("1.3.0", "/setup.exe");
        await context.Services.GetRequiredService<ClientUpgrade>().FetchNewVersion();
        // A fresh overlay after fetching 1.3.0 still offers an update but must not warn, because
        // the major number did not rise.
        Assert.DoesNotContain("此次为非兼容性更新", context.Render<UpdateNotificationOverlay>().Markup);
    }

    [Fact]
    public void EnvironmentStep_InstallsWhatIsMissing_ThenCuda_AndShowsAFailedInstaller()
    {
        UseSettings();
        // Before any installer runs, the fakes report: VC missing, Python 3.11.7 (too old), CUDA
        // missing. The .NET SDK counts as ready because the SDK running the tests is 10. That
        // gives the three "not installed" rows checked below.
        ReadinessPrograms();
        server.Files["/vc_redist.x64.exe"] = Installer("vc", 0);
        server.Files["/python-3.12.exe"] = Installer("python", 0);
        server.Files["/dotnet-sdk-10.exe"] = Installer("dotnet", 0);
        // The first CUDA installer exits with 3, so the failure message must carry that exit code.
        server.Files["/cuda.exe"] = Installer("cuda", 3);
        ClientEnvironment.SyncEnvironment();
        var step = context.Render<EnvSetup>();
        Assert.Equal(3, step.FindAll(".ev-msg").Count(m => m.TextContent == "未安装"));

        step.FindAll("button").Single(b => b.TextContent.Contains("一键安装必要环境")).Click();

        step.WaitForAssertion(() => Assert.Contains("必要环境配置完成！", step.Markup), TimeSpan.FromSeconds(15));
        // Only VC and Python are installed; the .NET installer must not run because the SDK was
        // already present. The log is sorted so that its line order does not depend on which
        // installer finished first.
        Assert.Equal(new[] { "python /quiet InstallAllUsers=0 PrependPath=1 Include_test=0", "vc /install /quiet /norestart" },
            File.ReadAllLines(Path.Combine(folder, "installers.log")).Order());
        // CUDA stays missing after the required run. Next is still enabled, so CUDA is optional
        // for moving on.
        Assert.Equal(new[] { "已就绪", "已就绪", "已就绪", "未安装" }, step.FindAll(".ev-msg").Select(m => m.TextContent));
        Assert.False(step.FindAll("button").Single(b => b.TextContent.Contains("下一步")).HasAttribute("disabled"));

        step.FindAll("button").Single(b => b.TextContent.Contains("安装 CUDA")).Click();
        step.WaitForAssertion(() => Assert.Contains("CUDA 安装失败，安装程序退出码 3", step.Markup), TimeSpan.FromSeconds(15));
        Assert.False(ClientEnvironment.IsCudaReady);

        // Swapping in a passing CUDA installer lets a second click succeed and turn the last row
        // ready.
        server.Files["/cuda.exe"] = Installer("cuda", 0);
        step.FindAll("button").Single(b => b.TextContent.Contains("安装 CUDA")).Click();
        step.WaitForAssertion(() => Assert.Contains("CUDA 安装完成", step.Markup), TimeSpan.FromSeconds(15));
        Assert.Equal(new[] { "已就绪", "已就绪", "已就绪", "已就绪" }, step.FindAll(".ev-msg").Select(m => m.TextContent));
    }

    /// <summary>
    /// The settings point at the test's server.
    /// </summary>
    private void UseSettings()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Belvirex:UpdateUrl"] = server.Url + "/feed.json",
            ["Belvirex:VCRedistInstallerUrl"] = server.Url + "/vc_redist.x64.exe",
            ["Belvirex:PythonInstallerUrl"] = server.Url + "/python-3.12.exe",
            ["Belvirex:DotNetSdkInstallerUrl"] = server.Url + "/dotnet-sdk-10.exe",
            ["Belvirex:CudaInstallerUrl"] = server.Url + "/cuda.exe",
        }).Build();
        // The configuration is registered for injected services and also set on the static
        // ClientEnvironment, which reads its URLs from there.
        context.Services.AddSingleton<IConfiguration>(configuration);
        ClientEnvironment.Configuration = configuration;
    }

    /// <summary>
    /// Each part answers as installed once its installer has run; the .NET SDK running the tests is 10.
    /// </summary>
    private void ReadinessPrograms()
    {
        // Like each fake here, reg answers as installed only once the matching installer has
        // touched its marker file.
        Program("reg", $"[ -e {folder}/installed-vc ] && echo '    Installed    REG_DWORD    0x1' || exit 1");
        Program("python", $"[ -e {folder}/installed-python ] && echo 'Python 3.12.10' || echo 'Python 3.11.7'");
        Program("nvidia-smi", $"[ -e {folder}/installed-cuda ]");
    }

    /// <summary>
    /// The fake installer logs its part name and arguments, then either touches installed-part or
    /// exits with the given code. The 300,000-character comment line pushes the body past 64 KiB,
    /// so the server sends it in five writes.
    /// </summary>
    private byte[] Installer(string part, int exitCode) => Encoding.UTF8.GetBytes(
        $"#!/bin/sh\necho \"{part} $*\" >> {folder}/installers.log\n" + (exitCode == 0 ? $"touch {folder}/installed-{part}\n" : $"exit {exitCode}\n")
        + new string('#', 300_000) + "\n");

    /// <summary>
    /// A downloadUrl starting with '/' is resolved against the test server; full URLs, such as the
    /// mirrored one, pass through unchanged.
    /// </summary>
    private byte[] Feed(string version, string downloadUrl) => Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new
    {
        version,
        releaseNotes = "说明 " + version,
        downloadUrl = downloadUrl.StartsWith('/') ? server.Url + downloadUrl : downloadUrl,
    }));

    private void Program(string name, string script)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        // Without the execute bit, the script could not be started through the PATH lookup.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Serves Files by exact absolute path and answers 404 for anything else. It counts every
    /// request, including 404s, in Requests.
    /// </summary>
    private sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public bool Chunked;
        public int Requests;
        public string Url { get; }

        public TestServer()
        {
            // The trailing slash is trimmed so that paths like "/feed.json" can be appended with a
            // single separator.
            Url = TestHost.StartOnLoopback(listener).TrimEnd('/');
            // The accept loop runs in the background for the life of the server and ends when
            // Dispose closes the listener.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed; returning then is how the
                // loop ends.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Requests++;
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    // Chunked is read per request, so a test can switch modes between downloads.
                    context.Response.SendChunked = Chunked;
                    if (!Chunked)
                        context.Response.ContentLength64 = body.Length;
                    foreach (var part in body.Chunk(64 * 1024))
                        await context.Response.OutputStream.WriteAsync(part);
                }
                else
                    context.Response.StatusCode = 404;
                // Closing the response completes it, including a 404 that wrote no body.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
