/*
 * Shows a modal that counts down five seconds and then activates every character marked for
 * auto-activation that has no chat activity yet. OnInitialized picks the characters and starts the
 * countdown. StartCountdown updates countdown once per second, then hides the modal and calls
 * StartActivation. OK cancels the shared CancellationTokenSource and activates at once, while
 * Cancel only stops the countdown.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;

using Belvirex.Foundation;
using Belvirex.Framework;

namespace Belvirex.Components.Overlay;

/// <summary>
/// 启动时自动启动角色的倒计时覆盖层
/// </summary>
public class AutoActivateOverlay : ComponentBase
{
    [Inject]
    private ChatActivitySystem ChatActivitySystem { get; set; } = null!;

    [Inject]
    private CharacterSystem CharacterSystem { get; set; } = null!;

    /// <summary>
    /// Seconds left, set by StartCountdown from 5 down to 1, so 0 is never shown.
    /// </summary>
    private int countdown = 5;
    private bool showCountdown;
    /// <summary>
    /// Cancelling this token is what stops StartCountdown, whether ActivateNow or
    /// CancelAutoActivate does it.
    /// </summary>
    private CancellationTokenSource? cts;
    private List<Character> charactersToActivate = [];

    /// <summary>
    /// Maps seconds left to the ring fill: countdown 5 gives (5-5)*20 = 0%, and countdown 1 gives
    /// 80%.
    /// </summary>
    private double CountdownPercent => (5 - countdown) * 20d;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Modal>(0);
        __builder.AddComponentParameter(1, "Title", "角色自动启动");
        __builder.AddComponentParameter(2, "Visible", showCountdown);
        __builder.AddComponentParameter(3, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAutoActivate));
        __builder.AddComponentParameter(4, "OnOk", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateNow));
        __builder.AddComponentParameter(5, "OkText", (OneOf<string, RenderFragment>)"立即启动");
        __builder.AddComponentParameter(6, "CancelText", (OneOf<string, RenderFragment>)"取消");
        __builder.AddComponentParameter(7, "MaskClosable", false);
        __builder.AddComponentParameter(8, "Closable", false);
        __builder.AddComponentParameter(9, "WrapClassName", "modal-top");
        __builder.AddComponentParameter(10, "Width", (OneOf<string, double>)360d);
        __builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(12, "<div style=\"margin-bottom: 8px;\">\r\n        即将启动以下角色：\r\n    </div>");
            foreach (var character in charactersToActivate)
            {
                content.OpenElement(13, "div");
                content.AddAttribute(14, "style", "padding: 4px 0; color: rgba(0,0,0,0.85);");
                content.AddContent(15, "- ");
                content.AddContent(16, character.Name);
                content.CloseElement();
            }
            content.OpenElement(17, "div");
            content.AddAttribute(18, "style", "margin-top: 16px; text-align: center;");
            content.OpenComponent<Progress>(19);
            content.AddComponentParameter(20, "Type", ProgressType.Circle);
            content.AddComponentParameter(21, "Percent", CountdownPercent);
            content.AddComponentParameter(22, "Width", 80);
            // Shows the seconds left inside the ring instead of the percent value.
            content.AddComponentParameter(23, "Format", new Func<double, string>(_ => countdown.ToString()));
            content.CloseComponent();
            content.AddMarkupContent(24, "\r\n        ");
            content.OpenElement(25, "div");
            content.AddAttribute(26, "style", "color: rgba(0,0,0,0.45); font-size: 12px; margin-top: 8px;");
            content.AddContent(27, countdown);
            content.AddMarkupContent(28, " 秒后自动启动\r\n        ");
            content.CloseElement();
            content.CloseElement();
        }));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Characters that already have a chat activity are skipped, so only idle auto-activate
        // characters are listed and activated.
        charactersToActivate = CharacterSystem.GetAllCharacters()
            .Where(c => c.AutoActivate && ChatActivitySystem.GetChatActivity(c) == null)
            .ToList();

        // With nothing to activate, the modal stays hidden and no countdown starts.
        if (charactersToActivate.Count > 0)
        {
            showCountdown = true;
            StartCountdown();
        }
    }

    /// <summary>
    /// Started without being awaited from OnInitialized, so every exception must be caught here.
    /// </summary>
    private async void StartCountdown()
    {
        try
        {
            cts = new CancellationTokenSource();

            for (int i = 5; i > 0; i--)
            {
                countdown = i;
                StateHasChanged();
                // Cancelling makes this delay throw OperationCanceledException, which skips
                // StartActivation below, so ActivateNow does not activate the characters twice.
                await Task.Delay(1000, cts.Token);
            }

            showCountdown = false;
            StateHasChanged();

            await StartActivation();
        }
        catch (OperationCanceledException)
        {
            // 用户取消了倒计时
        }
        catch (Exception ex)
        {
            BelvirexLog.LogError(ex);
        }
    }

    private async Task ActivateNow()
    {
        if (cts != null)
        {
            // Stops the running countdown first so that its loop exits instead of reaching its own
            // StartActivation.
            await cts.CancelAsync();
        }

        showCountdown = false;
        StateHasChanged();
        await StartActivation();
    }

    /// <summary>
    /// Needs no StateHasChanged, because the modal's OnCancel callback is bound to this component,
    /// which re-renders after the handler runs.
    /// </summary>
    private void CancelAutoActivate()
    {
        cts?.Cancel();
        showCountdown = false;
    }

    private async Task StartActivation()
    {
        // Activates the characters one after another on a thread-pool thread. A failure is logged
        // and the loop moves on to the next character.
        await Task.Run(async () =>
        {
            foreach (var character in charactersToActivate)
            {
                try
                {
                    await ChatActivitySystem.Activate(character);
                }
                catch (Exception ex)
                {
                    BelvirexLog.LogError(ex);
                }
            }

            charactersToActivate.Clear();
        });
    }
}
