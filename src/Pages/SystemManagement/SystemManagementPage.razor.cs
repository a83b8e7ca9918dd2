/*
 * Renders the system management page at /system: a header title above a bottom-positioned tab
 * strip that fills the remaining height, with five tabs that each host one content component. The
 * selected tab lives in activeKey. User clicks update it through the Tabs ActiveKeyChanged
 * callback, and external requests update it through NavigationHub. The component subscribes to
 * NavigationHub on initialization and unsubscribes on dispose.
 */
using Belvirex.Components.Services;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OneOf;

namespace Belvirex.Components.Pages.SystemManagement;

[Route("/system")]
public class SystemManagementPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Makes the tab content holder, content and pane fill the available height and clip overflow,
    /// so each tab scrolls inside the flex area instead of stretching the page.
    /// </summary>
    private const string PageStyles =
        "<style>\r\n    .ant-tabs-content-holder {\r\n        height: 100%;\r\n        display: flex;\r\n        flex-direction: column;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .ant-tabs-content {\r\n        height: 100%;\r\n    }\r\n\r\n    .ant-tabs-tabpane {\r\n        height: 100%;\r\n        overflow: hidden;\r\n    }\r\n</style>";

    /// <summary>
    /// Must equal one of the keys passed to RenderTab; the default selects the first tab.
    /// </summary>
    private string activeKey = "overview";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "height: calc(100vh - 24px); margin: 12px; overflow: hidden; display: flex; flex-direction: column; background: #fff; border-radius: 8px; border: 1px solid #f0f0f0; animation: fadeIn 0.5s ease-out;");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "padding: 16px; border-bottom: 1px solid #f0f0f0; display: flex; justify-content: space-between; align-items: center;");
        builder.OpenComponent<Title>(4);
        builder.AddComponentParameter(5, "Level", 3);
        builder.AddComponentParameter(6, "Style", "margin: 0;");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(title => title.AddContent(8, "系统管理中心")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "flex: 1; overflow: hidden;");
        builder.OpenComponent<Tabs>(12);
        builder.AddComponentParameter(13, "TabPosition", TabPosition.Bottom);
        builder.AddComponentParameter(14, "Style", "height: 100%;");
        builder.AddComponentParameter(15, "ActiveKey", activeKey);
        // Writing the chosen key back keeps the selection across re-renders, because ActiveKey is
        // passed from this field on every render.
        builder.AddComponentParameter(16, "ActiveKeyChanged", EventCallback.Factory.Create<string>(this, value => activeKey = value));
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(tabs =>
        {
            // Each tab gets its own outer sequence number, 18 to 22, and RenderTab wraps its
            // content in a region, so its inner sequences 0 to 3 can repeat across tabs without
            // colliding.
            RenderTab<OverviewTab>(tabs, 18, "overview", IconType.Outline.Home, "系统配置");
            RenderTab<MirrorSettingsTab>(tabs, 19, "mirror", IconType.Outline.CloudDownload, "镜像配置");
            RenderTab<ModuleCenterTab>(tabs, 20, "module", IconType.Outline.AppstoreAdd, "功能管理");
            RenderTab<PluginMarketTab>(tabs, 21, "plugin", IconType.Outline.Shop, "插件市场");
            RenderTab<PluginContextTab>(tabs, 22, "pluginContext", IconType.Outline.Api, "插件环境");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Added after the outer div closes, so the style block is a sibling of the page container
        // rather than a child of it.
        builder.AddMarkupContent(92, PageStyles);
    }

    private static void RenderTab<TContent>(RenderTreeBuilder builder, int sequence, string key, string icon, string label)
        where TContent : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TabPane>(0);
        builder.AddComponentParameter(1, "Key", key);
        builder.AddComponentParameter(2, "TabTemplate", (RenderFragment)(template =>
        {
            template.OpenComponent<Flex>(0);
            template.AddComponentParameter(1, "Direction", FlexDirection.Vertical);
            // The explicit OneOf casts give AddComponentParameter a value of the declared
            // parameter type; Gap is supplied as the string alternative.
            template.AddComponentParameter(2, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
            template.AddComponentParameter(3, "Gap", (OneOf<FlexGap, string>)"4");
            template.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(0);
                content.AddComponentParameter(1, "Type", icon);
                content.CloseComponent();
                content.AddMarkupContent(2, "<span style=\"font-size: 12px\">" + label + "</span>");
            }));
            template.CloseComponent();
        }));
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            // The tab component is opened with no parameters, so every content type must work on
            // its own.
            content.OpenComponent<TContent>(0);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        NavigationHub.Subscribe(OnTabRequested);
    }

    private void OnTabRequested(string tab)
    {
        activeKey = tab;
        // InvokeAsync runs StateHasChanged on the component's dispatcher, so the hub can call this
        // handler from outside a render.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribing the same method group stops the hub from calling into this page after it
        // has been disposed.
        NavigationHub.Unsubscribe(OnTabRequested);
    }
}
