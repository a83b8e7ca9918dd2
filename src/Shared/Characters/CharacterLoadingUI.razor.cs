/*
 * Shows a modal that the user cannot close while a character loads. It holds a circular progress
 * ring or a spinner, the current task text, a rotating tip and a fixed notice. The parent drives
 * the view through parameters: Visible opens and closes it, Progress chooses ring or spinner, and
 * Title and TaskDescription fill in the text. A timer started in OnInitialized moves currentTip
 * forward every five seconds and asks for a re-render, and Dispose stops the timer. A style block
 * placed after the modal supplies the pulse-dot and tip-area animations, which the content uses by
 * class name.
 */
using System;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OneOf;

namespace Belvirex.Components.Shared.Characters;

public class CharacterLoadingUI : ComponentBase, IDisposable
{
    /// <summary>
    /// Created in OnInitialized and released in Dispose; its Elapsed handler runs on a thread-pool
    /// thread, not the render thread.
    /// </summary>
    System.Timers.Timer tipTimer;
    /// <summary>
    /// Index in tips of the tip shown now; the first tick moves it to 1, so tips[0] first appears
    /// only after wrapping. With eight tips the order is 1 through 7, then (7+1)%8 = 0.
    /// </summary>
    int tipIndex = 0;

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public string Title { get; set; } = "正在唤醒角色...";

    /// <summary>
    /// Treated as a fraction: any value above 0 swaps the spinner for the ring, and it is
    /// multiplied by 100 for display.
    /// </summary>
    [Parameter]
    public float Progress { get; set; }

    [Parameter]
    public string TaskDescription { get; set; } = "正在初始化环境喵...";

    /// <summary>
    /// Opening text shown until the first tick, five seconds in; it is not in tips, so it never
    /// returns once replaced.
    /// </summary>
    private string currentTip = "正在感知数字生命脉动...";

    // 随便您扩充该列表
    private readonly string[] tips = new[]
    {
        "每次对话都会自动保存上下文，所以你可以安全退出程序...",
        "插件越多消耗越多，关闭不需要的功能可以省钱...",
        "模型接入类插件只需勾选一个，否则会重复加载...",
        "阅读完整背景，了解系统是如何教导AI做事的...",
        "AI忽然功能不正常？检查他的<>标签是否掉了...",
        "缺乏经验记忆的AI很蠢，但你可以教他如何做事...",
        "词元的消耗与字数有关，对话看板中字数越少越省钱...",
        "观察对话看板中工具消息的字数，确认哪些功能最烧...",
    };

    /// <summary>
    /// The class names here must match those added in BuildRenderTree. heartbeat-dot is absolutely
    /// positioned inside the relatively positioned container, which puts the dot at the container's
    /// bottom-right corner.
    /// </summary>
    private const string LoadingStyles = @"<style>
    .loading-animation-container {
        position: relative;
        padding: 10px;
    }

    .heartbeat-dot {
        position: absolute;
        bottom: 10px;
        right: 10px;
        width: 12px;
        height: 12px;
        background-color: #52c41a;
        border-radius: 50%;
        box-shadow: 0 0 0 rgba(82, 196, 26, 0.4);
        animation: pulse 1.5s infinite;
    }

    .dynamic-tip-area {
        height: 24px;
        overflow: hidden;
        animation: slideIn 0.5s ease-out;
    }

    @keyframes pulse {
        0% {
            transform: scale(0.95);
            box-shadow: 0 0 0 0 rgba(82, 196, 26, 0.7);
        }
        70% {
            transform: scale(1.1);
            box-shadow: 0 0 0 10px rgba(82, 196, 26, 0);
        }
        100% {
            transform: scale(0.95);
            box-shadow: 0 0 0 0 rgba(82, 196, 26, 0);
        }
    }

    @keyframes slideIn {
        from {
            opacity: 0;
            transform: translateY(10px);
        }
        to {
            opacity: 1;
            transform: translateY(0);
        }
    }
</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OneOf<string, RenderFragment>? noFooter = null;

        // Sequence numbers are fixed literals that Blazor's diff uses to match frames between
        // renders; each must stay unique within its builder and must not be computed.
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Visible", Visible);
        builder.AddComponentParameter(2, "Title", Title);
        // With the footer set to null and Closable and MaskClosable off, the dialog has no button
        // or mask click that closes it; it hides only when the parent sets Visible to false.
        builder.AddComponentParameter(3, "Footer", noFooter);
        builder.AddComponentParameter(4, "Closable", false);
        builder.AddComponentParameter(5, "MaskClosable", false);
        builder.AddComponentParameter(6, "Centered", true);
        RenderFragment modalContent = modalBuilder =>
        {
            OneOf<FlexAlign, string> align = FlexAlign.Center;
            OneOf<FlexGap, string> gap = FlexGap.Large;

            modalBuilder.OpenComponent<Flex>(8);
            modalBuilder.AddComponentParameter(9, "Direction", FlexDirection.Vertical);
            modalBuilder.AddComponentParameter(10, "Align", align);
            modalBuilder.AddComponentParameter(11, "Gap", gap);
            RenderFragment flexContent = content =>
            {
                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "loading-animation-container");
                // Zero or negative Progress shows the indeterminate spinner instead of the ring.
                if (Progress > 0)
                {
                    // The cast truncates rather than rounds: Progress 0.456 gives 45.6, cast to
                    // 45, shown as 45%.
                    double percent = (int)(Progress * 100);
                    content.OpenComponent<AntDesign.Progress>(15);
                    content.AddComponentParameter(16, "Type", ProgressType.Circle);
                    content.AddComponentParameter(17, "Percent", percent);
                    content.AddComponentParameter(18, "Status", ProgressStatus.Active);
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<Spin>(19);
                    content.AddComponentParameter(20, "Size", SpinSize.Large);
                    content.CloseComponent();
                }
                content.AddMarkupContent(21, "<div class=\"heartbeat-dot\"></div>");
                content.CloseElement();

                content.OpenElement(23, "div");
                content.AddAttribute(24, "style", "text-align: center;");
                content.OpenComponent<AntDesign.Text>(25);
                content.AddComponentParameter(26, "Strong", true);
                content.AddComponentParameter(27, "Style", "font-size: 16px; display: block; margin-bottom: 8px;");
                RenderFragment taskContent = textBuilder => textBuilder.AddContent(29, TaskDescription);
                content.AddAttribute(28, "ChildContent", taskContent);
                content.CloseComponent();

                content.OpenElement(31, "div");
                // The fixed 24px height with hidden overflow clips a long tip to a single line.
                content.AddAttribute(32, "class", "dynamic-tip-area");
                content.OpenComponent<Icon>(33);
                content.AddComponentParameter(34, "Type", "loading");
                content.CloseComponent();
                // This whitespace markup puts a gap between the loading icon and the tip text.
                content.AddMarkupContent(35, "\n                ");
                content.OpenComponent<AntDesign.Text>(36);
                content.AddComponentParameter(37, "Type", TextElementType.Secondary);
                // The fragment reads currentTip each time it renders, so a change made by the
                // timer appears on the next render.
                RenderFragment tipContent = textBuilder => textBuilder.AddContent(39, currentTip);
                content.AddAttribute(38, "ChildContent", tipContent);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();

                content.OpenComponent<AntDesign.Text>(41);
                content.AddComponentParameter(42, "Type", TextElementType.Secondary);
                content.AddComponentParameter(43, "Style", "font-size: 12px; margin-top: 12px;");
                RenderFragment noticeContent = textBuilder =>
                    textBuilder.AddMarkupContent(45, "\n            涉及模型加载，根据情况可能时间较长，请耐心等待...（注意观察任务管理器）\n        ");
                content.AddAttribute(44, "ChildContent", noticeContent);
                content.CloseComponent();
            };
            modalBuilder.AddAttribute(12, "ChildContent", flexContent);
            modalBuilder.CloseComponent();
        };
        builder.AddAttribute(7, "ChildContent", modalContent);
        builder.CloseComponent();

        // A style element applies to the whole page, so placing it as a sibling of the modal still
        // styles the modal's content.
        builder.AddMarkupContent(47, LoadingStyles);
    }

    // 数据驱动：Tip 切换逻辑
    protected override void OnInitialized()
    {
        // The interval is in milliseconds; AutoReset keeps its default of true, so the timer fires
        // repeatedly.
        tipTimer = new System.Timers.Timer(5000);
        tipTimer.Elapsed += (_, _) =>
        {
            // The modulo wraps the index back to 0 after the last tip.
            tipIndex = (tipIndex + 1) % tips.Length;
            currentTip = tips[tipIndex];
            // Elapsed fires off the renderer's thread, so the re-render goes through InvokeAsync
            // to the component's synchronization context rather than calling StateHasChanged
            // directly.
            InvokeAsync(StateHasChanged);
        };
        tipTimer.Start();
    }

    // 记得释放
    public void Dispose()
    {
        // The null-conditional calls cover disposal before OnInitialized has created the timer;
        // stopping first ends further ticks.
        tipTimer?.Stop();
        tipTimer?.Dispose();
    }
}
