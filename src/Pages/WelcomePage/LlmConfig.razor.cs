/*
 * This wizard step loads the saved LLM settings when the component starts and lets the form edit
 * that object directly. It writes the settings back, trimmed, whenever the user moves to the
 * previous or the next step.
 */
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 大模型配置组件 - 填写 OpenAI 兼容接口的地址、密钥和模型
/// </summary>
public partial class LlmConfig
{
    // ========== 参数 ==========
    [Parameter] public EventCallback OnPrevStep { get; set; }
    [Parameter] public EventCallback OnNextStep { get; set; }

    // ========== 依赖注入 ==========
    [Inject] private StorageSystem StorageSystem { get; set; } = default!;

    // ========== 本地状态 ==========
    private LlmSettings settings = new();

    /// <summary>
    /// Endpoint and key must both hold non-whitespace text; the model id is not checked.
    /// </summary>
    private bool CanProceed => !string.IsNullOrWhiteSpace(settings.Endpoint) && !string.IsNullOrWhiteSpace(settings.ApiKey);

    // ========== 生命周期 ==========
    protected override void OnInitialized()
    {
        settings = StorageSystem.GetObject(LlmSettings.StorageKey, new LlmSettings());
    }

    // ========== 导航方法 ==========
    private async Task OnPrev()
    {
        Save();
        await OnPrevStep.InvokeAsync();
    }

    private async Task OnNext()
    {
        Save();
        await OnNextStep.InvokeAsync();
    }

    /// <summary>
    /// Saving before either navigation keeps the edits even when the user goes back. The trimmed
    /// values are written into the bound object, so the form shows them afterwards.
    /// </summary>
    private void Save()
    {
        settings.Endpoint = settings.Endpoint.Trim();
        settings.ApiKey = settings.ApiKey.Trim();
        settings.ModelId = settings.ModelId.Trim();
        StorageSystem.SetObject(LlmSettings.StorageKey, settings);
    }
}
