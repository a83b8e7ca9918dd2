/*
 * Backs a setup step that shows the runtime, storage and ModelScope cache folders and warns when
 * any of them contains a non-ASCII character. OnInitialized calls LoadPaths, which reads the
 * current values, copies them into the edit fields and sets the warning flag. Each Save method
 * accepts an edited path only if it is all ASCII, persists it, updates the shown value and
 * rechecks the flag. The navigation methods only forward to the parent's callbacks.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 路径配置组件 - 检测和修改中文路径
/// </summary>
public partial class PathSetup
{
    // ========== 参数 ==========
    [Parameter] public EventCallback OnPrevStep { get; set; }
    [Parameter] public EventCallback OnNextStep { get; set; }

    // ========== 依赖注入 ==========
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    // ========== 本地状态 ==========
    private string runtimePath = "";
    private string storagePath = "";
    private string modelScopePath = "";
    /// <summary>
    /// True while any of the three saved paths, not the edit fields, has a non-ASCII character.
    /// </summary>
    private bool hasNonAsciiPath = false;

    // 编辑状态
    private string newRuntimePath = "";
    private string newStoragePath = "";
    private string newModelScopePath = "";

    // ========== 生命周期 ==========
    protected override void OnInitialized()
    {
        LoadPaths();
    }

    // ========== 路径操作方法 ==========
    private void LoadPaths()
    {
        runtimePath = Belvirex.Foundation.BelvirexPath.RuntimeFolderPath;
        storagePath = Belvirex.Foundation.BelvirexPath.StorageFolderPath;

        // The first variable found wins, checked in process, user, then machine order; if none is
        // set, the user profile's .cache/modelscope/hub folder is used.
        modelScopePath = Environment.GetEnvironmentVariable("MODELSCOPE_CACHE", EnvironmentVariableTarget.Process)
            ?? Environment.GetEnvironmentVariable("MODELSCOPE_CACHE", EnvironmentVariableTarget.User)
            ?? Environment.GetEnvironmentVariable("MODELSCOPE_CACHE", EnvironmentVariableTarget.Machine)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "modelscope", "hub");

        // 初始化编辑值
        newRuntimePath = runtimePath;
        newStoragePath = storagePath;
        newModelScopePath = modelScopePath;

        CheckAllPaths();
    }

    private void CheckAllPaths()
    {
        hasNonAsciiPath = HasNonAscii(runtimePath) || HasNonAscii(storagePath) || HasNonAscii(modelScopePath);
    }

    private bool HasNonAscii(string path)
    {
        // A char above 127 is outside ASCII, so "D:\数据" gives true; an empty string gives false.
        return path.Any(c => c > 127);
    }

    private void SaveRuntimePath()
    {
        // An edit with non-ASCII text is silently ignored: the saved path and the flag stay
        // unchanged.
        if (!HasNonAscii(newRuntimePath))
        {
            Belvirex.Foundation.BelvirexPath.SetRuntimeFolderPath(newRuntimePath);
            runtimePath = newRuntimePath;
            CheckAllPaths();
        }
    }

    private void SaveStoragePath()
    {
        if (!HasNonAscii(newStoragePath))
        {
            Belvirex.Foundation.BelvirexPath.SetStorageFolderPath(newStoragePath);
            storagePath = newStoragePath;
            CheckAllPaths();
        }
    }

    private void SaveModelScopePath()
    {
        if (!HasNonAscii(newModelScopePath))
        {
            // 保存到环境变量
            Environment.SetEnvironmentVariable("MODELSCOPE_CACHE", newModelScopePath, EnvironmentVariableTarget.User);
            // The User target persists the value for later processes; the Process target makes the
            // new value visible to this running process too.
            Environment.SetEnvironmentVariable("MODELSCOPE_CACHE", newModelScopePath, EnvironmentVariableTarget.Process);
            modelScopePath = newModelScopePath;
            CheckAllPaths();
        }
    }

    // ========== 导航方法 ==========
    private async Task OnPrev()
    {
        await OnPrevStep.InvokeAsync();
    }

    private async Task OnNext()
    {
        await OnNextStep.InvokeAsync();
    }
}
