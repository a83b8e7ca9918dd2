/*
 * Drives a seven-stage setup wizard reached at the root and /welcome routes. The only state is
 * currentStep, which selects the child component rendered inside a card. Each middle stage gets
 * OnPrevStep and OnNextStep callbacks that call GoToStep with the neighbouring index, so
 * navigation moves one stage at a time and only the children trigger it; the cover gets only a
 * forward callback and the final stage none. A six-dot indicator appears above the body for every
 * stage after the cover, marking earlier stages as completed, and a trailing style block supplies
 * the layout and indicator CSS.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 欢迎页面
/// 欢迎引导页面
/// </summary>
[Route("/")]
[Route("/welcome")]
public class WelcomePage : ComponentBase
{
    /// <summary>
    /// 当前步骤索引
    /// 0: 欢迎封面
    /// 1: 数据路径设置
    /// 2: 镜像服务器配置
    /// 3: 运行环境检测
    /// 4: LLM 配置
    /// 5: 预设插件下载
    /// 6: 完成页
    /// </summary>
    private int currentStep = 0;

    /// <summary>
    /// The whole page is rebuilt from currentStep on every render: the header indicator and the
    /// body switch both read that single value.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "welcome-page");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "welcome-bubble");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "bubble-header");
        // The cover, stage 0, shows no indicator, but the header div is still emitted empty, so
        // its top padding keeps the body in the same position.
        if (currentStep > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "step-indicator");
            // The indicator covers stages 1 to 6 only, so the cover is never counted; sequence
            // numbers repeat on each iteration, which is how Blazor expects loops, and frames are
            // matched by position.
            for (int step = 1; step <= 6; step++)
            {
                bool active = currentStep == step;
                bool completed = currentStep > step;

                builder.OpenElement(8, "div");
                // Concatenation leaves extra spaces in the class string, which the browser
                // ignores. Example with currentStep 3: dot 2 gets "step-dot  completed" and a
                // check icon, dot 3 gets "step-dot active " showing 3, and dot 4 gets "step-dot  "
                // showing 4.
                builder.AddAttribute(9, "class", "step-dot " + (active ? "active" : "") + " " + (completed ? "completed" : ""));
                if (completed)
                {
                    builder.OpenComponent<Icon>(10);
                    builder.AddAttribute(11, "Type", IconType.Outline.Check);
                    builder.AddAttribute(12, "Style", "font-size:12px;");
                    builder.CloseComponent();
                }
                else
                {
                    // AddContent with an int renders it as text, so stages that are not yet
                    // completed show their number.
                    builder.AddContent(13, step);
                }
                builder.CloseElement();

                // A connector follows every dot except the sixth, five in all, and it is green
                // when the dot before it is completed; at stage 3 the lines after dots 1 and 2 are
                // green.
                if (step < 6)
                {
                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", "step-line " + (completed ? "completed" : ""));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(16, "\r\n\r\n        ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "bubble-body");
        // Each case uses distinct sequence numbers, so changing stage removes one child and
        // inserts another; going back therefore creates a fresh instance, and any unsaved field
        // state of the earlier stage is lost.
        switch (currentStep)
        {
            case 0:
                builder.OpenComponent<WelcomeCover>(19);
                // The cover's callback goes straight to stage 1, and the cover is given no
                // backward callback.
                builder.AddAttribute(20, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(1)));
                builder.CloseComponent();
                break;
            case 1:
                // Each lambda captures a constant target rather than reading currentStep, so a
                // click always moves to the fixed neighbouring stage.
                builder.OpenComponent<PathSetup>(21);
                builder.AddAttribute(22, "OnPrevStep", EventCallback.Factory.Create(this, () => GoToStep(0)));
                builder.AddAttribute(23, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(2)));
                builder.CloseComponent();
                break;
            case 2:
                builder.OpenComponent<MirrorSetup>(24);
                builder.AddAttribute(25, "OnPrevStep", EventCallback.Factory.Create(this, () => GoToStep(1)));
                builder.AddAttribute(26, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(3)));
                builder.CloseComponent();
                break;
            case 3:
                builder.OpenComponent<EnvSetup>(27);
                builder.AddAttribute(28, "OnPrevStep", EventCallback.Factory.Create(this, () => GoToStep(2)));
                builder.AddAttribute(29, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(4)));
                builder.CloseComponent();
                break;
            case 4:
                builder.OpenComponent<LlmConfig>(30);
                builder.AddAttribute(31, "OnPrevStep", EventCallback.Factory.Create(this, () => GoToStep(3)));
                builder.AddAttribute(32, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(5)));
                builder.CloseComponent();
                break;
            case 5:
                builder.OpenComponent<PresetDownload>(33);
                builder.AddAttribute(34, "OnPrevStep", EventCallback.Factory.Create(this, () => GoToStep(4)));
                builder.AddAttribute(35, "OnNextStep", EventCallback.Factory.Create(this, () => GoToStep(6)));
                builder.CloseComponent();
                break;
            case 6:
                // The final stage is given no callbacks, so this page offers it no way back to
                // earlier stages.
                builder.OpenComponent<Complete>(36);
                builder.CloseComponent();
                break;
        }
        builder.CloseElement();

        // These close welcome-bubble and then welcome-page, leaving the style block below outside
        // the page root.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(37, "\r\n\r\n\r\n");
        // bubble-body keeps a minimum height of 380px and lays out its children as a column, so
        // short and long stages keep the card a steady size.
        builder.AddMarkupContent(38, "<style>\r\n.welcome-page {\r\n    height: 100%;\r\n    min-height: 0;\r\n    display: flex;\r\n    align-items: flex-start;\r\n    justify-content: center;\r\n    background: linear-gradient(135deg, rgba(24,144,255,.03) 0%, rgba(24,144,255,.08) 50%, rgba(24,144,255,.03) 100%);\r\n    padding: 24px;\r\n    overflow-y: auto;\r\n}\r\n\r\n.welcome-bubble {\r\n    width: 100%;\r\n    max-width: 600px;\r\n    background: #fff;\r\n    border-radius: 20px;\r\n    box-shadow: 0 8px 32px rgba(0,0,0,.08), 0 2px 8px rgba(0,0,0,.04);\r\n    overflow: hidden;\r\n    animation: bubbleIn 0.4s ease-out;\r\n}\r\n\r\n@keyframes bubbleIn {\r\n    from { opacity: 0; transform: translateY(20px) scale(0.98); }\r\n    to { opacity: 1; transform: translateY(0) scale(1); }\r\n}\r\n\r\n.bubble-header { padding: 24px 32px 0; }\r\n\r\n.step-indicator {\r\n    display: flex;\r\n    align-items: center;\r\n    justify-content: center;\r\n    gap: 0;\r\n}\r\n\r\n.step-dot {\r\n    width: 32px; height: 32px; border-radius: 50%;\r\n    background: #f0f0f0; color: rgba(0,0,0,.25);\r\n    display: flex; align-items: center; justify-content: center;\r\n    font-size: 13px; font-weight: 600; transition: all 0.3s ease;\r\n}\r\n\r\n.step-dot.active { background: #1890ff; color: #fff; box-shadow: 0 2px 8px rgba(24,144,255,.3); }\r\n.step-dot.completed { background: #52c41a; color: #fff; }\r\n\r\n.step-line { width: 40px; height: 2px; background: #e8e8e8; margin: 0 8px; transition: background 0.3s ease; }\r\n.step-line.completed { background: #52c41a; }\r\n\r\n.bubble-body {\r\n    padding: 24px 32px;\r\n    min-height: 380px;\r\n    display: flex;\r\n    flex-direction: column;\r\n}\r\n\r\n@keyframes fadeIn {\r\n    from { opacity: 0; transform: translateX(10px); }\r\n    to { opacity: 1; transform: translateX(0); }\r\n}\r\n\r\n@keyframes spin {\r\n    from { transform: rotate(0deg); }\r\n    to { transform: rotate(360deg); }\r\n}\r\n</style>");
    }

    /// <summary>
    /// 跳转到指定步骤
    /// </summary>
    private void GoToStep(int step)
    {
        // No range check is made here; the only callers pass constants from 0 to 6.
        currentStep = step;
        // Queues a re-render so that the indicator and the body switch pick up the new stage.
        StateHasChanged();
    }
}
