/*
 * Renders a settings page as a Blazor component built by hand with RenderTreeBuilder and AntDesign
 * controls, and handles its three actions. Folder buttons open an Electron folder dialog and save
 * the chosen storage or runtime folder through BelvirexPath, which the page says takes effect
 * after restart. The auto-start switch creates or deletes a Windows scheduled task through
 * schtasks. The version section checks for and applies a client update through the injected
 * ClientUpgrade service. Handlers share state with the renderer through the private flags and the
 * progress value: they change a field, then call StateHasChanged so BuildRenderTree swaps buttons
 * for status text or a progress bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AntDesign;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Belvirex.Foundation;
using Belvirex.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;

namespace Belvirex.Components.Pages.SystemManagement;

/// <summary>
/// Each integer passed to a builder call is a Blazor sequence number used to match output between
/// renders. Each call site needs its own fixed value, so new markup should take numbers not already
/// used here rather than shifting the existing ones.
/// </summary>
public class OverviewTab : ComponentBase
{
    [Inject]
    private ClientUpgrade ClientUpgrade { get; set; }
    [Inject]
    private INotificationService NotificationService { get; set; }
    /// <summary>
    /// True while CheckClientUpdate runs. BuildRenderTree then shows the checking text in place of
    /// the check button, so a second check can't be started from the page.
    /// </summary>
    private bool isUpgradeChecking = false;
    /// <summary>
    /// True while ApplyNewVersion runs. The newest-version row then shows a progress bar instead of
    /// the upgrade button, which keeps the button from being clicked again mid-download.
    /// </summary>
    private bool isUpgradeDownloading = false;
    /// <summary>
    /// Holds the last integer the ApplyNewVersion progress callback reported; the bar shows it as
    /// its percent.
    /// </summary>
    private int upgradeDownloadProgress = 0;
    /// <summary>
    /// Mirrors whether the logon task was found. It is set in OnInitialized, and afterwards only
    /// ChangeAutoStartOnBoot changes it, once its schtasks call returns without throwing.
    /// </summary>
    private bool autoStartOnBoot = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div scrolls on its own, so the long page stays usable inside a fixed-height
        // tab.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 24px; height: 100%; overflow-y: auto;");

        builder.OpenComponent<Title>(2);
        builder.AddComponentParameter(3, "Level", 4);
        builder.AddComponentParameter(4, "Style", "margin-bottom: 24px;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(6, "系统配置")));
        builder.CloseComponent();

        // Storage folder
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "margin-bottom: 24px;");
        builder.OpenComponent<Text>(10);
        builder.AddComponentParameter(11, "Strong", true);
        builder.AddComponentParameter(12, "Style", "margin-bottom: 8px; display: block;");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(14, "数据存储目录 (Storage)")));
        builder.CloseComponent();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "style", "display: flex; gap: 8px; align-items: center;");
        builder.OpenComponent<Input<string>>(18);
        builder.AddComponentParameter(19, "Style", "flex: 1;");
        builder.AddComponentParameter(20, "ReadOnly", true);
        // The input is read-only, so the value normally changes only through the folder button
        // beside it. ValueChanged and ValueExpression supply the binding pair for
        // storageFolderPath.
        builder.AddComponentParameter(21, "Value", storageFolderPath);
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => storageFolderPath = value));
        builder.AddComponentParameter(23, "ValueExpression", (Expression<Func<string>>)(() => storageFolderPath));
        builder.CloseComponent();
        builder.OpenComponent<Button>(25);
        builder.AddComponentParameter(26, "Icon", IconType.Outline.FolderOpen);
        // Because the callback is created with this component as receiver, Blazor re-renders after
        // the awaited pick finishes, and the input then shows the new storageFolderPath.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickStorageFolderAsync));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<Text>(29);
        builder.AddComponentParameter(30, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(31, "Style", "font-size: 12px; margin-top: 4px; display: block;");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(33, "存放角色数据、对话记录等用户数据。重启后生效。")));
        builder.CloseComponent();
        builder.CloseElement();

        // Runtime folder
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "style", "margin-bottom: 24px;");
        builder.OpenComponent<Text>(37);
        builder.AddComponentParameter(38, "Strong", true);
        builder.AddComponentParameter(39, "Style", "margin-bottom: 8px; display: block;");
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(41, "运行时目录 (Runtime)")));
        builder.CloseComponent();
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "style", "display: flex; gap: 8px; align-items: center;");
        builder.OpenComponent<Input<string>>(45);
        builder.AddComponentParameter(46, "Style", "flex: 1;");
        builder.AddComponentParameter(47, "ReadOnly", true);
        // Same pattern as the storage row, bound to runtimeFolderPath and saved through
        // PickRuntimeFolderAsync.
        builder.AddComponentParameter(48, "Value", runtimeFolderPath);
        builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => runtimeFolderPath = value));
        builder.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => runtimeFolderPath));
        builder.CloseComponent();
        builder.OpenComponent<Button>(52);
        builder.AddComponentParameter(53, "Icon", IconType.Outline.FolderOpen);
        builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickRuntimeFolderAsync));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<Text>(56);
        builder.AddComponentParameter(57, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(58, "Style", "font-size: 12px; margin-top: 4px; display: block;");
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(60, "存放浏览器数据、模型文件等运行时数据。重启后生效。")));
        builder.CloseComponent();
        builder.CloseElement();

        // System settings
        builder.OpenComponent<Title>(62);
        builder.AddComponentParameter(63, "Level", 5);
        builder.AddComponentParameter(64, "Style", "margin-bottom: 12px;");
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(66, "系统设置")));
        builder.CloseComponent();
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "style", "margin-bottom: 24px;");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "style", "display: flex; align-items: center; gap: 12px;");
        builder.OpenComponent<Text>(72);
        builder.AddComponentParameter(73, "Strong", true);
        builder.AddAttribute(74, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(75, "开机自启")));
        builder.CloseComponent();
        builder.OpenComponent<Switch>(77);
        builder.AddComponentParameter(78, "Checked", autoStartOnBoot);
        // Controlled: the switch shows autoStartOnBoot only, so it stays put when the command fails.
        builder.AddComponentParameter(79, "Control", true);
        // The click asks for the opposite of the current flag. For example, with autoStartOnBoot
        // false the call is ChangeAutoStartOnBoot(true), and the switch turns on only if that call
        // gets past its command.
        builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create(this, () => ChangeAutoStartOnBoot(!autoStartOnBoot)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenComponent<Text>(81);
        builder.AddComponentParameter(82, "Type", TextElementType.Secondary);
        builder.AddComponentParameter(83, "Style", "font-size: 12px; margin-top: 4px; display: block;");
        builder.AddAttribute(84, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(85, "开启后，系统启动时自动运行 Belvirex。")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Divider>(87);
        builder.AddComponentParameter(88, "Style", "margin: 16px 0;");
        builder.CloseComponent();

        // Version info
        builder.OpenComponent<Title>(90);
        builder.AddComponentParameter(91, "Level", 5);
        builder.AddComponentParameter(92, "Style", "margin-bottom: 12px;");
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(94, "版本信息")));
        builder.CloseComponent();
        builder.OpenComponent<Descriptions>(96);
        // The cast wraps 1 in the OneOf type that Column declares. Parameters are passed as
        // object, and a bare boxed int would not match that parameter type when the component
        // receives it.
        builder.AddComponentParameter(97, "Column", (OneOf<int, Dictionary<string, int>>)1);
        builder.AddComponentParameter(98, "Size", DescriptionsSize.Small);
        builder.AddComponentParameter(99, "Bordered", true);
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<DescriptionsItem>(101);
            items.AddComponentParameter(102, "Title", "当前版本");
            items.AddAttribute(103, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Text>(104);
                item.AddComponentParameter(105, "Code", true);
                item.AddComponentParameter(106, "Style", "font-size: 12px;");
                item.AddAttribute(107, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(108, "v");
                    // The version text is prefixed with a literal "v", so a CurrentVersion of
                    // "1.2.0" shows as v1.2.0.
                    text.AddContent(109, ClientUpgrade.CurrentVersion);
                }));
                item.CloseComponent();
            }));
            items.CloseComponent();

            // The newest-version row is added only while ClientUpgrade.NewVersion is non-null.
            // Until a check finds an update, the table has just the current-version row.
            if (ClientUpgrade.NewVersion != null)
            {
                items.OpenComponent<DescriptionsItem>(110);
                items.AddComponentParameter(111, "Title", "最新版本");
                items.AddAttribute(112, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(113, "div");
                    item.AddAttribute(114, "style", "display: flex; align-items: center; gap: 8px;");
                    item.OpenComponent<Text>(115);
                    item.AddComponentParameter(116, "Code", true);
                    item.AddComponentParameter(117, "Style", "font-size: 12px; color: #52c41a;");
                    item.AddAttribute(118, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(119, "v");
                        text.AddContent(120, ClientUpgrade.NewVersion.Version);
                    }));
                    item.CloseComponent();
                    // While downloading, the progress bar takes the button's place in the same
                    // flex row. Once StartClientUpdate clears the flag, the button returns.
                    if (isUpgradeDownloading)
                    {
                        item.OpenComponent<Progress>(121);
                        // Percent takes a double, so the stored integer progress is converted
                        // before it is passed.
                        item.AddComponentParameter(122, "Percent", (double)upgradeDownloadProgress);
                        item.AddComponentParameter(123, "Status", ProgressStatus.Active);
                        item.AddComponentParameter(124, "Style", "flex: 1;");
                        item.CloseComponent();
                    }
                    else
                    {
                        item.OpenComponent<Button>(125);
                        item.AddComponentParameter(126, "Type", ButtonType.Primary);
                        item.AddComponentParameter(127, "Size", ButtonSize.Small);
                        item.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartClientUpdate));
                        item.AddAttribute(129, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(130, "立即升级")));
                        item.CloseComponent();
                    }
                    item.CloseElement();
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "style", "margin-top: 8px;");
        // Exactly one of three states shows below the table. While checking, there is status text.
        // With no known update, there is the check button. With an update known, nothing appears
        // here, because the upgrade button sits in the newest-version row instead.
        if (isUpgradeChecking)
        {
            builder.OpenComponent<Text>(134);
            builder.AddComponentParameter(135, "Type", TextElementType.Secondary);
            builder.AddComponentParameter(136, "Style", "font-size: 12px;");
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(138, "正在检查更新...")));
            builder.CloseComponent();
        }
        else if (ClientUpgrade.NewVersion == null)
        {
            builder.OpenComponent<Button>(139);
            builder.AddComponentParameter(140, "Size", ButtonSize.Small);
            builder.AddComponentParameter(141, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckClientUpdate));
            builder.AddAttribute(142, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(143, "检查更新")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<Divider>(145);
        builder.AddComponentParameter(146, "Style", "margin: 16px 0;");
        builder.CloseComponent();

        // Paths
        builder.OpenComponent<Title>(148);
        builder.AddComponentParameter(149, "Level", 5);
        builder.AddComponentParameter(150, "Style", "margin-bottom: 12px;");
        builder.AddAttribute(151, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(152, "路径一览")));
        builder.CloseComponent();
        builder.OpenComponent<Descriptions>(154);
        builder.AddComponentParameter(155, "Column", (OneOf<int, Dictionary<string, int>>)1);
        builder.AddComponentParameter(156, "Size", DescriptionsSize.Small);
        builder.AddComponentParameter(157, "Bordered", true);
        builder.AddAttribute(158, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<DescriptionsItem>(159);
            items.AddComponentParameter(160, "Title", "StorageFolderPath");
            items.AddAttribute(161, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Text>(162);
                item.AddComponentParameter(163, "Code", true);
                item.AddComponentParameter(164, "Style", "font-size: 12px;");
                item.AddAttribute(165, "ChildContent", (RenderFragment)(text => text.AddContent(166, BelvirexPath.StorageFolderPath)));
                item.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DescriptionsItem>(168);
            items.AddComponentParameter(169, "Title", "RuntimeFolderPath");
            items.AddAttribute(170, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Text>(171);
                item.AddComponentParameter(172, "Code", true);
                item.AddComponentParameter(173, "Style", "font-size: 12px;");
                item.AddAttribute(174, "ChildContent", (RenderFragment)(text => text.AddContent(175, BelvirexPath.RuntimeFolderPath)));
                item.CloseComponent();
            }));
            items.CloseComponent();

            // The temp folder has no picker on this page. It is only listed, read from
            // BelvirexPath on each render like the two rows above.
            items.OpenComponent<DescriptionsItem>(177);
            items.AddComponentParameter(178, "Title", "TempFolderPath");
            items.AddAttribute(179, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Text>(180);
                item.AddComponentParameter(181, "Code", true);
                item.AddComponentParameter(182, "Style", "font-size: 12px;");
                item.AddAttribute(183, "ChildContent", (RenderFragment)(text => text.AddContent(184, BelvirexPath.TempFolderPath)));
                item.CloseComponent();
            }));
            items.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        bool CheckIsAutoStart()
        {
            try
            {
                // Queries the "Belvirex" task as CSV without a header and counts it as enabled when
                // the name appears in the output. Any exception is treated as disabled, so a
                // missing schtasks or a failed query shows the switch off.
                var result = BelvirexUtility.Command("schtasks", "/query /tn \"Belvirex\" /fo csv /nh");
                return result.StandardOutput.Contains("Belvirex");
            }
            catch
            {
                return false;
            }
        }
        // Runs once per component instance, before the first render. Command is called without
        // await, so the first render waits until the schtasks query returns or throws.
        autoStartOnBoot = CheckIsAutoStart();
    }

    /// <summary>
    /// Runs the create or delete command first, and only then updates the flag and shows success.
    /// If Command throws, the catch shows the exception message, and autoStartOnBoot and the
    /// controlled switch keep their old state.
    /// </summary>
    private async Task ChangeAutoStartOnBoot(bool value)
    {
        try
        {
            if (value)
            {
                // Registers a scheduled task that runs the app at user logon with the highest
                // privileges. The escaped inner quotes keep an app path with spaces as one
                // argument, and /f overwrites an existing "Belvirex" task, so turning the switch on
                // twice is harmless.
                BelvirexUtility.Command("schtasks", $"/create /tn \"Belvirex\" /tr \"\\\"{BelvirexPath.AppPath}\\\"\" /sc onlogon /rl highest /f");
            }
            else
            {
                // /f makes schtasks delete the task without asking for confirmation, so the
                // command does not stop for input.
                BelvirexUtility.Command("schtasks", "/delete /tn \"Belvirex\" /f");
            }
            // Reached only when Command returned without throwing. The flag is then set to the
            // requested value, and the switch follows it on the next render.
            autoStartOnBoot = value;
            await NotificationService.Success(new NotificationConfig { Message = value ? "已开启开机自启" : "已关闭开机自启" });
        }
        catch (Exception ex)
        {
            await NotificationService.Error(new NotificationConfig { Message = "设置开机自启失败: " + ex.Message });
        }
    }

    /// <summary>
    /// Shows checking text, asks ClientUpgrade to fetch the newest version, and then reports the
    /// result. A found update needs no message of its own, because the re-render in finally adds
    /// the newest-version row with its upgrade button.
    /// </summary>
    private async Task CheckClientUpdate()
    {
        isUpgradeChecking = true;
        // Re-renders before the fetch starts, so the checking text replaces the button while the
        // request is pending.
        await InvokeAsync(StateHasChanged);
        try
        {
            await ClientUpgrade.FetchNewVersion();
            // A NewVersion that is still null after a fetch that did not throw is treated as
            // already up to date.
            if (ClientUpgrade.NewVersion == null)
            {
                NotificationService.Success(new NotificationConfig { Message = "当前已是最新版本。" });
            }
        }
        catch (Exception ex)
        {
            // On failure the user sees a generic message, and the exception itself goes to the log
            // through BelvirexLog.
            await NotificationService.Error(new NotificationConfig { NotificationType = NotificationType.Error, Message = "检查更新失败。" });
            BelvirexLog.LogError(ex);
        }
        finally
        {
            // Runs on success and failure alike, so the check button always comes back after the
            // checking text.
            isUpgradeChecking = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Sets the downloading flag and re-renders, so the progress bar replaces the upgrade button.
    /// It then passes ClientUpgrade a progress callback and clears the flag in finally. Failures
    /// are reported with the exception message.
    /// </summary>
    private async Task StartClientUpdate()
    {
        isUpgradeDownloading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The callback may run many times during the download. Each call stores the reported
            // value and queues a re-render through InvokeAsync, which dispatches StateHasChanged
            // to the component's renderer context.
            await ClientUpgrade.ApplyNewVersion(progress =>
            {
                upgradeDownloadProgress = progress;
                InvokeAsync(StateHasChanged);
            });
        }
        catch (Exception ex)
        {
            NotificationService.Error(new NotificationConfig { NotificationType = NotificationType.Error, Message = "升级失败: " + ex.Message });
        }
        finally
        {
            // Clearing the flag in finally brings the upgrade button back after both success and
            // failure. The row itself stays as long as NewVersion is non-null.
            isUpgradeDownloading = false;
            await InvokeAsync(StateHasChanged);
        }
    }
    /// <summary>
    /// Initialised from the current settings when the component is created. After a pick, these
    /// hold the chosen folders, while the path table below reads BelvirexPath directly.
    /// </summary>
    private string storageFolderPath = BelvirexPath.StorageFolderPath;
    private string runtimeFolderPath = BelvirexPath.RuntimeFolderPath;

    /// <summary>
    /// Opens the folder dialog and, if a folder came back, updates the field and saves it through
    /// BelvirexPath. A cancelled or empty pick leaves both the field and the saved setting
    /// unchanged.
    /// </summary>
    private async Task PickStorageFolderAsync()
    {
        var folder = await PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            storageFolderPath = folder;
            // Saved at once so the choice survives a restart. The path table still reads
            // BelvirexPath directly, so what it shows depends on that class, not on this field.
            BelvirexPath.SetStorageFolderPath(storageFolderPath);
            NotificationService.Success(new NotificationConfig { Message = "存储路径已保存！重启后生效喵~" });
        }
    }

    /// <summary>
    /// Same flow as PickStorageFolderAsync, applied to the runtime folder and SetRuntimeFolderPath.
    /// </summary>
    private async Task PickRuntimeFolderAsync()
    {
        var folder = await PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            runtimeFolderPath = folder;
            BelvirexPath.SetRuntimeFolderPath(runtimeFolderPath);
            NotificationService.Success(new NotificationConfig { Message = "运行时目录已保存！重启后生效喵~" });
        }
    }

    /// <summary>
    /// Shows a native open dialog attached to the first Electron window. It returns the first
    /// selected path, or null when the dialog gives back no paths.
    /// </summary>
    private static async Task<string?> PickFolderAsync()
    {
        // First() throws when there are no browser windows, so this needs the app's main window to
        // be open.
        var mainWindow = ElectronNET.API.Electron.WindowManager.BrowserWindows.First();
        var options = new OpenDialogOptions
        {
            Title = "请选择文件夹",
            Properties = new[] { OpenDialogProperty.openDirectory },
        };
        var result = await ElectronNET.API.Electron.Dialog.ShowOpenDialogAsync(mainWindow, options);
        // When the result array is empty, FirstOrDefault yields null, which each caller's
        // IsNullOrWhiteSpace check turns into a no-op.
        return result.FirstOrDefault();
    }
}
