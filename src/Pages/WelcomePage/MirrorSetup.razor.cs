/*
 * Configures download mirrors during a welcome wizard step. On initialization every mirror starts
 * enabled and all proxy candidate hosts are probed concurrently, and the one with the lowest
 * successful latency becomes the GitHub proxy. When the user moves forward, the enabled mirrors
 * are merged into one URL map and one environment variable set. These are handed to
 * BelvirexMirror, and the environment is set up before the next-step callback fires. The candidate
 * objects are shared mutable state: the probes update them and the page re-renders from them.
 */
using System.Net.Http;
using System.Diagnostics;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Belvirex.Foundation;

namespace Belvirex.Components.Pages.WelcomePage;

public partial class MirrorSetup : IDisposable
{
    [Parameter]
    public EventCallback OnPrevStep { get; set; }

    [Parameter]
    public EventCallback OnNextStep { get; set; }

    /// <summary>
    /// A mirror supplies URL mappings from an original string to its replacement, environment
    /// variables, or both. The github entry carries neither, because its mappings are built from
    /// the measured domain.
    /// </summary>
    private record MirrorItem(
        string Id,
        string Name,
        string Provider,
        string Description,
        bool Recommended,
        Dictionary<string, string> UrlMappings,
        Dictionary<string, string> EnvironmentVariables
    );

    private static readonly List<MirrorItem> AvailableMirrors =
    [
        new(
            "pypi",
            "PyPI 镜像",
            "阿里云",
            "用于在国内下载 Python 包环境",
            true,
            new Dictionary<string, string>(),
            new Dictionary<string, string>
            {
                ["PIP_INDEX_URL"] = "https://mirrors.aliyun.com/pypi/simple/",
                ["PIP_TRUSTED_HOST"] = "mirrors.aliyun.com"
            }
        ),
        new(
            "pytorch-cuda",
            "PyTorch-CUDA 镜像",
            "阿里云",
            "用于在国内下载 CUDA 环境",
            true,
            new Dictionary<string, string>
            {
                ["--index-url https://download.pytorch.org/whl/cu128"] = "--find-links https://mirrors.aliyun.com/pytorch-wheels/cu128"
            },
            new Dictionary<string, string>()
        ),
        new(
            "github",
            "GitHub 加速",
            "gh-proxy",
            "用于下载托管在 github 上的插件和客户端",
            false,
            new Dictionary<string, string>(),
            new Dictionary<string, string>()
        )
    ];

    /// <summary>
    /// List order only decides ties. OrderBy is stable, so among equal latencies the host listed
    /// earlier is chosen.
    /// </summary>
    private readonly List<GithubCandidate> githubCandidates = new()
    {
        new GithubCandidate("gh-proxy.com"),
        new GithubCandidate("gh-proxy.org"),
        new GithubCandidate("v4.gh-proxy.org"),
        new GithubCandidate("v6.gh-proxy.org"),
        new GithubCandidate("hk.gh-proxy.org"),
        new GithubCandidate("cdn.gh-proxy.org"),
        new GithubCandidate("edgeone.gh-proxy.org"),
    };

    /// <summary>
    /// Stays empty when no candidate answered successfully. ApplyMirrors then adds no GitHub
    /// mapping even if that mirror is enabled.
    /// </summary>
    private string selectedGithubDomain = "";

    private const string GithubTestFile = "https://raw.githubusercontent.com/NORDEFEN/Belvirex/refs/heads/master/README.md";

    private bool isSpeedTesting;
    private int speedTestedCount;
    /// <summary>
    /// The five-second timeout bounds each probe. A timed-out request throws, is caught, and leaves
    /// that candidate with no latency.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    private class GithubCandidate(string domain)
    {
        public string Domain { get; } = domain;
        /// <summary>
        /// Proxy URLs are formed as the proxy host followed by the full target URL as its path.
        /// </summary>
        public string Url => $"https://{Domain}/https://github.com";
        public string TestUrl => $"https://{Domain}/{GithubTestFile}";
        public long? Latency { get; set; }
        public bool IsTesting { get; set; }
        public bool IsFastest { get; set; }
    }

    private readonly Dictionary<string, bool> enabledMirrors = new();

    protected override async Task OnInitializedAsync()
    {
        foreach (var mirror in AvailableMirrors)
        {
            // Every mirror starts enabled, so ApplyMirrors uses all of them unless a flag is
            // cleared elsewhere.
            enabledMirrors[mirror.Id] = true;
        }

        // 直接开始测速
        await StartSpeedTest();
    }

    /// <summary>
    /// 开始测速
    /// </summary>
    private async Task StartSpeedTest()
    {
        isSpeedTesting = true;
        speedTestedCount = 0;
        selectedGithubDomain = "";

        // 重置所有候选显示状态
        foreach (var candidate in githubCandidates)
        {
            // Clearing earlier results lets a rerun start without stale latencies or a leftover
            // fastest marker.
            candidate.Latency = null;
            candidate.IsTesting = false;
            candidate.IsFastest = false;
        }

        await InvokeAsync(StateHasChanged);

        // 并发测试所有候选地址
        var tasks = githubCandidates.Select(c => TestCandidateAsync(c)).ToList();
        // Probes run concurrently, so the whole test takes roughly as long as the slowest probe.
        await Task.WhenAll(tasks);

        // 找出最快的
        var fastest = githubCandidates
            .Where(c => c.Latency != null)
            .OrderBy(c => c.Latency)
            .FirstOrDefault();

        // Failed candidates were filtered out. If none succeeded, fastest is null and no domain is
        // selected.
        if (fastest != null)
        {
            fastest.IsFastest = true;
            selectedGithubDomain = fastest.Domain;
        }

        isSpeedTesting = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// 测试单个候选地址
    /// </summary>
    private async Task TestCandidateAsync(GithubCandidate candidate)
    {
        candidate.IsTesting = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // GetAsync reads the response body by default, so the measured time includes
            // downloading the test file, not just the first reply.
            var sw = Stopwatch.StartNew();
            var response = await httpClient.GetAsync(candidate.TestUrl);
            sw.Stop();

            // A non-success status counts as a failure, so a proxy that answers with an error
            // cannot be picked.
            if (response.IsSuccessStatusCode)
            {
                candidate.Latency = sw.ElapsedMilliseconds;
            }
            else
            {
                candidate.Latency = null;
            }
        }
        catch
        {
            candidate.Latency = null;
        }
        finally
        {
            candidate.IsTesting = false;
            // Incremented in finally so the count reaches the candidate total whether a probe
            // succeeds or fails.
            speedTestedCount++;
            await InvokeAsync(StateHasChanged);
        }
    }

    private void ApplyMirrors()
    {
        var urlMappings = new Dictionary<string, string>();
        var envVars = new Dictionary<string, string>();

        foreach (var mirror in AvailableMirrors)
        {
            // GetValueOrDefault returns false for an id missing from the dictionary, so such a
            // mirror is treated as disabled.
            if (enabledMirrors.GetValueOrDefault(mirror.Id))
            {
                // GitHub 使用选中的域名生成 URL 映射
                if (mirror.Id == "github")
                {
                    if (!string.IsNullOrEmpty(selectedGithubDomain))
                    {
                        // Both the GitHub site and the raw content host are routed through the
                        // same chosen proxy.
                        urlMappings["https://github.com"] = $"https://{selectedGithubDomain}/https://github.com";
                        urlMappings["https://raw.githubusercontent.com"] = $"https://{selectedGithubDomain}/https://raw.githubusercontent.com";
                    }
                }
                else
                {
                    foreach (var (key, value) in mirror.UrlMappings)
                    {
                        // If two mirrors share a key, the later one in the list overwrites the
                        // earlier one; the shown entries have no such collisions.
                        urlMappings[key] = value;
                    }

                    foreach (var (key, value) in mirror.EnvironmentVariables)
                    {
                        envVars[key] = value;
                    }
                }
            }
        }

        // The map and variables are stored before SetupEnvironment is called.
        BelvirexMirror.SetMirrorUrlMap(urlMappings);
        BelvirexMirror.SetMirrorEnvironmentVariables(envVars);
        BelvirexMirror.SetupEnvironment();
    }

    private async Task OnPrev()
    {
        await OnPrevStep.InvokeAsync();
    }

    private async Task OnNext()
    {
        // Mirrors are applied before the next-step callback, so the following step already has the
        // settings in place.
        ApplyMirrors();
        await OnNextStep.InvokeAsync();
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }
}
