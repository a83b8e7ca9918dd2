/*
 * Two Razor components make up an Electron-hosted Blazor Server shell. App writes the whole HTML
 * document, loads AntDesign and app styles through the Assets map, and adds a close hook that
 * hands window closing to the Electron main process. It then mounts Routes as an interactive
 * server component without prerendering. Routes shows a launch screen and runs framework and
 * plugin startup once after its first render, pushing status text to that screen. It then swaps in
 * the router, wrapped in an error boundary, while a log overlay, the AntDesign container and an
 * initialization error window stay rendered in both phases.
 */
using Belvirex.Components.Layout;
using Belvirex.Components.Overlay;
using Belvirex.Components.Services;
using Belvirex.Components.Shared.Common;
using Belvirex.Foundation;
using Belvirex.Framework;
using AntDesign;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Belvirex.Components;

/// <summary>
/// Root document component; the integers passed to the builder are sequence ids that must stay
/// unique and stable within each method so render diffing lines up.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "en");
        __builder.OpenElement(3, "head");
        __builder.AddMarkupContent(4, "<title>Belvirex</title>\r\n    <meta charset=\"utf-8\">\r\n    <base href=\"/\">\r\n    <link rel=\"icon\" type=\"image/png\" href=\"images/belvirex-icon.png\">\r\n\r\n    <meta no-antblazor-js no-antblazor-css>\r\n    ");
        __builder.OpenElement(5, "link");
        // Assets maps each static path to its resolved URL; the same lookup is used for every
        // stylesheet and script this document loads.
        __builder.AddAttribute(6, "href", Assets["_content/AntDesign/css/ant-design-blazor.css"]);
        __builder.AddAttribute(7, "rel", "stylesheet");
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenElement(9, "script");
        __builder.AddAttribute(10, "src", Assets["_content/AntDesign/js/ant-design-blazor.js"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n\r\n    ");
        __builder.OpenElement(12, "link");
        __builder.AddAttribute(13, "rel", "stylesheet");
        __builder.AddAttribute(14, "href", Assets["belvirex-client.styles.css"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n    ");
        // Keeps modals with the modal-top class above other layers, lets a long stack of
        // notifications scroll within 90% of the viewport height, and stops the page itself from
        // scrolling so content fits the window.
        __builder.AddMarkupContent(16, "<style>\r\n        .modal-top.ant-modal-wrap {\r\n            z-index: 99999 !important;\r\n        }\r\n\r\n        .ant-notification {\r\n            max-height: 90vh;\r\n            overflow-y: auto;\r\n        }\r\n\r\n        html, body {\r\n            width: 100%;\r\n            height: 100%;\r\n            overflow: hidden;\r\n        }\r\n    </style>\r\n    ");
        // The require call only works where the page has Node integration, as in an Electron
        // renderer, so this hook depends on running inside that shell.
        __builder.AddMarkupContent(17, "<script>\r\n        const {ipcRenderer} = require('electron');\r\n        window.addEventListener('beforeunload', (e) => {\r\n            // 阻止默认行为，等待主进程处理决定是否允许关闭\r\n            e.returnValue = false; // 阻止默认的卸载/关闭\r\n            ipcRenderer.send('request-close'); // 发起请求，主进程决定\r\n        });\r\n    </script>");
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n\r\n");
        __builder.OpenElement(19, "body");
        __builder.OpenComponent<Routes>(20);
        // Prerendering is off, so Routes renders only once the interactive circuit is up, and its
        // first-render startup runs there rather than during a static pass.
        __builder.AddComponentRenderMode(new Microsoft.AspNetCore.Components.Web.InteractiveServerRenderMode(false));
        __builder.CloseComponent();
        __builder.AddMarkupContent(21, "\r\n");
        __builder.OpenElement(22, "script");
        // Blazor Server's client script comes after the body content, so the Routes component
        // marker already exists when the circuit starts.
        __builder.AddAttribute(23, "src", Assets["_framework/blazor.server.js"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

public class Routes : ComponentBase
{
    /// <summary>
    /// Subtitle for the launch screen; written from the background startup task.
    /// </summary>
    private string? launchingProgress;
    /// <summary>
    /// Set once, after startup either finishes or fails; it switches rendering from Launching to
    /// the router.
    /// </summary>
    private bool isAppInitialized;

    [Inject]
    private IJSRuntime JsRuntime { get; set; } = null!;

    /// <summary>
    /// Holds a startup failure for the initialization error window, which writes back into it
    /// through ValueChanged.
    /// </summary>
    private Exception? exception;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Until startup ends, only the launch screen takes the place of pages, so no routed page
        // runs before the framework and plugins are loaded.
        if (isAppInitialized)
        {
            __builder.OpenComponent<ErrorBoundary>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Router>(2);
                __builder2.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
                __builder2.AddAttribute(4, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => builder3 => {
                    builder3.OpenComponent<RouteView>(5);
                    builder3.AddComponentParameter(6, "RouteData", routeData);
                    builder3.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(8, "\r\n                    ");
                    builder3.OpenComponent<FocusOnNavigate>(9);
                    builder3.AddComponentParameter(10, "RouteData", routeData);
                    builder3.AddComponentParameter(11, "Selector", "h1");
                    builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            // Any exception escaping a routed page replaces the whole routed content with this
            // window; acknowledging it through ValueChanged exits the Electron app with code 0.
            __builder.AddAttribute(12, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<Exception>)((ex) => {
                return builder2 => {
                    builder2.OpenComponent<ErrorWindowUI>(13);
                    builder2.AddComponentParameter(14, "Value", ex);
                    builder2.AddComponentParameter(15, "Title", "系统崩溃");
                    builder2.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<System.Exception>(this, () => {
                        Electron.App.Exit(0);
                    }));
                    builder2.CloseComponent();
                };
            }));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Launching>(17);
            __builder.AddComponentParameter(18, "SubTitle", launchingProgress);
            __builder.CloseComponent();
        }

        // These three render in both phases, so logs, AntDesign popups and the startup error can
        // appear over the launch screen too.
        __builder.OpenComponent<LogOverlay>(19);
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, "\r\n");
        __builder.OpenComponent<AntContainer>(21);
        __builder.CloseComponent();
        __builder.AddMarkupContent(22, "\r\n");
        __builder.OpenComponent<ErrorWindowUI>(23);
        __builder.AddComponentParameter(24, "Title", "系统初始化异常");
        __builder.AddComponentParameter(25, "Value", exception);
        // Two-way binding: when the window raises ValueChanged, the new value is stored in
        // exception and the component rerenders with it.
        __builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<System.Exception>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => exception = __value, exception)));
        __builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Startup runs once per component instance; later renders return at once.
        if (!firstRender) return;

        try
        {
            // The work runs on the thread pool, so each UI update inside it goes through
            // InvokeAsync to reach the renderer's dispatcher.
            await Task.Run(async () =>
            {
                launchingProgress = "正在初始化软件环境...";
                await InvokeAsync(StateHasChanged);

                // Environment sync runs before framework init, which receives the app-wide service
                // provider; services are resolved only after both.
                ClientEnvironment.SyncEnvironment();
                await BelvirexFramework.InitBelvirex(Program.ServiceProvider);

                // 初始化全局服务
                _ = Program.ServiceProvider.GetRequiredService<ChatMessageService>();

                // Resolved outside the inner try, so the online sync and the local load below use
                // the same instance.
                var pluginSystem = Program.ServiceProvider.GetRequiredService<PluginSystem>();

                // Version lookup and online plugin sync are best effort: a failure is logged and
                // startup goes on to local plugins, though a failing version check also skips the
                // online sync.
                try
                {
                    launchingProgress = "正在查询客户端版本...";
                    await InvokeAsync(StateHasChanged);
                    var clientUpgrade = Program.ServiceProvider.GetRequiredService<ClientUpgrade>();
                    await clientUpgrade.FetchNewVersion();

                    launchingProgress = "正在拉取在线插件...";
                    await InvokeAsync(StateHasChanged);
                    await pluginSystem.SyncOnlinePluginPackages();
                }
                catch (Exception exception)
                {
                    BelvirexLog.LogError(exception);
                }

                launchingProgress = "正在加载本地插件...";
                await InvokeAsync(StateHasChanged);
                await pluginSystem.SyncLocalPluginEnvironment();
            });
        }
        catch (Exception exception)
        {
            // Any other failure is kept for the error window; startup still counts as finished, so
            // the router renders alongside that window.
            this.exception = exception;
        }

        isAppInitialized = true;
        // Calls the page's belvirexLaunching.complete function whether startup succeeded or not.
        await JsRuntime.InvokeVoidAsync("belvirexLaunching.complete");
        // OnAfterRenderAsync does not trigger a render by itself, so this call is what swaps
        // Launching for the router.
        StateHasChanged();
    }
}
