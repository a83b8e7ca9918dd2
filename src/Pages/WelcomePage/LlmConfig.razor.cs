using System.Net.Http.Headers;
using Belvirex.Framework;
using Microsoft.AspNetCore.Components;
using Newtonsoft.Json.Linq;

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
    private List<string> models = [];
    private bool isTesting;
    private string testError = "";

    private bool CanProceed => !string.IsNullOrWhiteSpace(settings.Endpoint) && !string.IsNullOrWhiteSpace(settings.ApiKey);

    // ========== 生命周期 ==========
    protected override void OnInitialized()
    {
        settings = StorageSystem.GetObject(LlmSettings.StorageKey, new LlmSettings());
    }

    /// <summary>
    /// Lists the endpoint's models (GET {endpoint}/models); an empty model field takes the first one.
    /// </summary>
    private async Task TestConnection()
    {
        isTesting = true;
        testError = "";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var request = new HttpRequestMessage(HttpMethod.Get, settings.Endpoint.Trim().TrimEnd('/') + "/models");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey.Trim());
            using var response = await http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)response.StatusCode} {body}");
            models = [.. JObject.Parse(body)["data"]!.Select(model => (string)model["id"]!)];
            if (string.IsNullOrWhiteSpace(settings.ModelId) && models.Count > 0)
                settings.ModelId = models[0];
        }
        catch (Exception ex)
        {
            models = [];
            testError = ex.Message;
        }
        finally
        {
            isTesting = false;
        }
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

    private void Save()
    {
        settings.Endpoint = settings.Endpoint.Trim();
        settings.ApiKey = settings.ApiKey.Trim();
        settings.ModelId = settings.ModelId.Trim();
        StorageSystem.SetObject(LlmSettings.StorageKey, settings);
    }
}
