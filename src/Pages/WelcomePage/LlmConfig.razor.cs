using Microsoft.AspNetCore.Components;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 大模型配置组件 - 填写 OpenAI 兼容接口的地址、密钥和模型
/// </summary>
public partial class LlmConfig
{
    [Parameter] public EventCallback OnPrevStep { get; set; }
    [Parameter] public EventCallback OnNextStep { get; set; }

    protected override void OnInitialized() => throw new NotImplementedException("[chat]");
}
