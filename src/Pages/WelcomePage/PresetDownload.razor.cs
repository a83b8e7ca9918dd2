/*
 * Drives a welcome-wizard step that offers a fixed list of recommended plugins for install. After
 * the first render it syncs the online plugin market, keeps only the recommended ids the market
 * knows, and preselects those not yet installed. ToggleSelect edits that selection, and OnInstall
 * sends the chosen packages with their latest versions to the plugin system in one batch. The
 * fields installProgress, operException and installDone carry sync and install state between
 * renders, while the navigation handlers hand control back through two callbacks.
 */
using Belvirex.Framework;
using Belvirex.PluginMarket;
using AntDesign;
using Microsoft.AspNetCore.Components;
using OneOf;

namespace Belvirex.Components.Pages.WelcomePage;

public partial class PresetDownload
{
    [Parameter] public EventCallback OnPrevStep { get; set; }
    [Parameter] public EventCallback OnNextStep { get; set; }

    [Inject] private INotificationService NotificationService { get; set; }
    [Inject] private PluginSystem PluginSystem { get; set; }

    /// <summary>
    /// Recommended packages found in the market, in the order of RecommendedPluginIds, filled once
    /// after the first render.
    /// </summary>
    private readonly List<PluginPackage> availablePlugins = new();
    /// <summary>
    /// Ids checked for install; OnInstall drops any whose package has no latest version.
    /// </summary>
    private readonly HashSet<string> selectedIds = new();

    private static readonly string[] RecommendedPluginIds = new[]
    {
        "Belvirex.Function.Developer",
        "Belvirex.Function.Memory",
        "Belvirex.Function.MessageFilter",
        "Belvirex.Function.SystemEvent",
        "Belvirex.Function.VirtualWorld",
        "Belvirex.Function.FunctionCaller",
        "Belvirex.Function.Mcp",
        "Belvirex.Function.Skill",
        "Belvirex.Function.Browser",
        "Belvirex.Function.FileService",
        "Belvirex.Function.Python",
        "Belvirex.Function.TimedTask",
        "Belvirex.Function.Todo",
        "Belvirex.Function.Vision",
        "Belvirex.Function.Auditory",
        "Belvirex.Function.DeskPet",
        "Belvirex.Function.Speech",
        "Belvirex.Function.AIModelUtility",
        "Belvirex.Function.Auditory.SenseVoice",
        "Belvirex.Function.Language.OpenAI",
        "Belvirex.Function.Speech.VITS",
    };

    /// <summary>
    /// Null means no sync or install is running; otherwise it holds progress, total and the message
    /// to show.
    /// </summary>
    private (int progress, int total, string message)? installProgress;
    private Exception operException;
    private bool installDone;
    private int installedCount;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The market sync runs only once per component instance.
        if (!firstRender) return;
        installProgress = (0, 0, "正在获取最新插件市场...");
        StateHasChanged();

        try
        {
            await PluginSystem.SyncOnlinePluginPackages();
        }
        catch (Exception e)
        {
            operException = e;
            // Cleared before this render, which is the last one; finally runs only after it.
            installProgress = null;
            StateHasChanged();
            return;
        }
        finally
        {
            installProgress = null;
        }

        // 从市场缓存中查找推荐插件
        var allPlugins = PluginSystem.GetAllOnlinePlugins().Values.ToList();
        foreach (var id in RecommendedPluginIds)
        {
            // Linear search over the whole market for each recommended id; ids the market lacks
            // are skipped without notice.
            var p = allPlugins.FirstOrDefault(plugin => plugin.Id == id);
            if (p != null)
            {
                availablePlugins.Add(p);
                // Already installed plugins are still listed but start unchecked.
                if (!PluginSystem.IsInstalled(id))
                    selectedIds.Add(id);
            }
        }
        StateHasChanged();
    }

    private void ToggleSelect(string id, bool selected)
    {
        if (selected)
            selectedIds.Add(id);
        else
            selectedIds.Remove(id);
    }

    private async Task OnInstall()
    {
        var toInstall = availablePlugins
            .Where(p => selectedIds.Contains(p.Id))
            .Select(p => new KeyValuePair<PluginPackage, string>(p, PluginSystem.GetLatestVersion(p) ?? ""))
            .Where(x => !string.IsNullOrEmpty(x.Value))
            .ToList();

        // Nothing selected, or nothing with a version, leaves all state untouched.
        if (toInstall.Count == 0) return;

        installProgress = (0, toInstall.Count, "安装中...");
        StateHasChanged();

        try
        {
            // The install runs on a thread-pool thread; an exception surfaces at the await and
            // lands in the catch.
            await Task.Run(() => PluginSystem.InstallPlugins(toInstall));

            // Counts requested packages, so three selected with versions gives 3.
            installedCount = toInstall.Count;
            installDone = true;
            installProgress = null;
            NotificationService.Success(new() { Message = $"已安装 {installedCount} 个推荐插件" });
        }
        catch (Exception e)
        {
            installProgress = null;
            operException = e;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Skip and Next both raise OnNextStep, so the parent cannot tell them apart.
    /// </summary>
    private async Task OnSkip() => await OnNextStep.InvokeAsync();
    private async Task OnPrev() => await OnPrevStep.InvokeAsync();
    private async Task OnNext() => await OnNextStep.InvokeAsync();
}
