/*
 * Renders the first screen of the setup wizard as a hand-built Blazor render tree. The screen
 * holds a logo, a title, an introductory body with a feature list and a hint, an error-styled
 * AntDesign Alert warning that handing computer control to the AI is dangerous, and a large
 * primary button. The button is the only interactive part: clicking it runs OnNext, which forwards
 * to the OnNextStep callback supplied by the parent, so the parent alone decides what happens
 * next. A style block emitted after the root element carries the CSS for these classes.
 */
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Pages.WelcomePage;

/// <summary>
/// 欢迎封面组件
/// 展示首页欢迎信息
/// </summary>
public class WelcomeCover : ComponentBase
{
    /// <summary>
    /// 下一步回调
    /// </summary>
    [Parameter]
    public EventCallback OnNextStep { get; set; }

    /// <summary>
    /// The tree is built with fixed sequence numbers that Blazor's diff uses to match frames
    /// between renders, so each call site keeps one constant number and no number is reused for
    /// different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "step-content");
        // Raw markup is inserted as-is, not parsed into frames, so any edit to these strings has
        // to remain valid HTML; the image path is resolved against the page's base URL.
        builder.AddMarkupContent(2, "<div class=\"cover-logo\"><img src=\"images/belvirex-icon.png\" alt=\"Belvirex\" style=\"width:100%;height:100%;object-fit:contain;\"></div>\r\n    ");
        builder.AddMarkupContent(3, "<h2 class=\"cover-title\">欢迎来到 Belvirex！</h2>\r\n\r\n    ");

        // cover-body wraps the paragraphs, the feature list, the hint and the Alert, and stays
        // open until after the Alert component is closed.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cover-body");
        builder.AddMarkupContent(6, "<p>\r\n            Alife是一款主打桌宠陪伴方向的AIAgent，目的是为了创造或逼近一个真实赛博生命的效果，它不是功能特化，不是角色扮演，而是一切为了AI的生命而搭建！\r\n        </p>\r\n        ");
        builder.AddMarkupContent(7, "<p>\r\n            正因如此，它是款风格独特的 AIAgent。相比市面上的主流陪伴向 AI 产品，它在功能体验上有很大的不同：\r\n        </p>\r\n        ");
        builder.AddMarkupContent(8, "<ul class=\"feature-list\"><li><div class=\"feature-name\">极低词元开销</div>\r\n                <div class=\"feature-desc\">人工高度优化的提示词，专门设计过的上下文管理、注入系统、调用优化，非常省钱。</div></li>\r\n            <li><div class=\"feature-name\">深度自由扩展</div>\r\n                <div class=\"feature-desc\">强大且模块化的全插件框架，功能自由搭配，配有专用插件开发工具和在线插件市场。\r\n                </div></li>\r\n            <li><div class=\"feature-name\">高度信息透明</div>\r\n                <div class=\"feature-desc\">明文存储数据，完全暴露上下文和AI执行过程，支持外部程序通过MCP全量控制。</div></li>\r\n            <li><div class=\"feature-name\">基础功能齐全</div>\r\n                <div class=\"feature-desc\">自主玩耍陪伴、多模态能力、远程通讯、设备网页操作，MCP扩展等，一样不少。</div></li>\r\n            <li><div class=\"feature-name\">永久唯一会话</div>\r\n                <div class=\"feature-desc\">无论何时，对话工作都是同一个AI，不会割裂。无需初始人设，可完全靠成长形成。</div></li></ul>\r\n        ");
        builder.AddMarkupContent(9, "<p class=\"cover-hint\">\r\n            正式开始Alife前，你需要配置一些环境内容，但你不用担心，只要一路点\"下一步\"即可。\r\n        </p>\r\n        ");

        // The warning text is passed as a ChildContent RenderFragment; the sequence number inside
        // the lambda belongs to the fragment's own builder, so it does not collide with the outer
        // numbering.
        builder.OpenComponent<Alert>(10);
        builder.AddAttribute(11, "Type", AlertType.Error);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(13, "\r\n            注意！将电脑的控制权交到 AI 手上，是一件极其危险的事情。他可以帮你做事，但同样也完全有机会摧毁你的电脑!\r\n            谨慎为其开启功能、捏病娇人设、带入群聊等事项。如果你因此遭受了损失，本框架概不负责！请慎之又慎。\r\n        ")));
        builder.CloseComponent();
        // This closes cover-body, not the root step-content div, which stays open for the
        // navigation row below.
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n\r\n    ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "step-nav");
        // OnClick is an EventCallback with this component as receiver; the MouseEventArgs is
        // discarded and OnNext runs with no arguments.
        builder.OpenComponent<Button>(17);
        builder.AddAttribute(18, "Type", ButtonType.Primary);
        builder.AddAttribute(19, "Size", ButtonSize.Large);
        builder.AddAttribute(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNext));
        // The button label is a short text followed by a right-arrow icon, both built inside the
        // fragment's own builder.
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(22, "\r\n            开始教程\r\n            ");
            content.OpenComponent<Icon>(23);
            content.AddAttribute(24, "Type", IconType.Outline.ArrowRight);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // This closes the root step-content div, so the style block that follows is a sibling of
        // the content, not a child.
        builder.CloseElement();

        builder.AddMarkupContent(25, "\r\n\r\n\r\n");
        // The cover-logo animation lifts the logo 6px at the midpoint of each 3 second cycle and
        // returns it, repeating without end.
        builder.AddMarkupContent(26, "<style>\r\n    .cover-logo {\r\n        width: 64px;\r\n        height: 64px;\r\n        border-radius: 16px;\r\n        background: rgba(24, 144, 255, .08);\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        margin: 0 auto 16px;\r\n        overflow: hidden;\r\n        animation: rocketFloat 3s ease-in-out infinite;\r\n    }\r\n\r\n    @keyframes rocketFloat {\r\n        0%, 100% {\r\n            transform: translateY(0);\r\n        }\r\n        50% {\r\n            transform: translateY(-6px);\r\n        }\r\n    }\r\n\r\n    .cover-title {\r\n        margin: 0 0 16px;\r\n        font-size: 22px;\r\n        font-weight: 700;\r\n        color: #1a1a1a;\r\n        text-align: center;\r\n    }\r\n\r\n    .cover-body {\r\n        flex: 1;\r\n    }\r\n\r\n    .cover-body p {\r\n        margin: 0 0 10px;\r\n        font-size: 13px;\r\n        color: rgba(0, 0, 0, .65);\r\n        line-height: 1.8;\r\n    }\r\n\r\n    .feature-list {\r\n        margin: 4px 0 12px;\r\n        padding-left: 0;\r\n        list-style: none;\r\n    }\r\n\r\n    .feature-list li {\r\n        position: relative;\r\n        padding: 6px 0 6px 16px;\r\n    }\r\n\r\n    .feature-list li::before {\r\n        content: '';\r\n        position: absolute;\r\n        left: 0;\r\n        top: 13px;\r\n        width: 6px;\r\n        height: 6px;\r\n        border-radius: 50%;\r\n        background: #1890ff;\r\n    }\r\n\r\n    .feature-name {\r\n        font-size: 12px;\r\n        font-weight: 600;\r\n        color: #333;\r\n        line-height: 1.7;\r\n    }\r\n\r\n    .feature-desc {\r\n        font-size: 12px;\r\n        color: rgba(0, 0, 0, .5);\r\n        line-height: 1.7;\r\n    }\r\n\r\n    .cover-hint {\r\n        margin-top: 12px !important;\r\n        padding: 10px 14px;\r\n        background: rgba(24, 144, 255, .04);\r\n        border-radius: 8px;\r\n        color: rgba(0, 0, 0, .45) !important;\r\n        font-size: 12px !important;\r\n    }\r\n\r\n    .step-nav {\r\n        display: flex;\r\n        justify-content: center;\r\n        margin-top: auto;\r\n        padding-top: 16px;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// 下一步按钮点击事件
    /// </summary>
    private async Task OnNext()
    {
        // With nothing bound to OnNextStep, InvokeAsync on the default EventCallback completes
        // without effect, so the button does nothing when the cover is used without a parent
        // callback.
        await OnNextStep.InvokeAsync();
    }
}
