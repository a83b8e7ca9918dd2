/*
 * Drives an environment-setup step: it renders one status row per dependency, reads readiness from
 * Services.ClientEnvironment, and installs missing parts on a worker thread. Each install method
 * sets a busy flag, clears the old message and error, and re-renders before starting. A Progress
 * callback then pushes each message back through InvokeAsync. Errors are stored in
 * installException, and the flag is cleared in finally, so the busy state ends on success or
 * failure. Moving between steps is left to the parent through two callbacks.
 */
using Microsoft.AspNetCore.Components;

namespace Belvirex.Components.Pages.WelcomePage;

public partial class EnvSetup
{
    [Parameter] public EventCallback OnPrevStep { get; set; }
    [Parameter] public EventCallback OnNextStep { get; set; }

    bool isEnvRefreshing;
    bool isInstallingEnv;
    bool isInstallingCuda;
    Exception? installException;

    /// <summary>
    /// True only when all three required parts are ready; CUDA is not part of this check.
    /// </summary>
    bool EnvAllReady =>
        Services.ClientEnvironment.IsVCRedistReady &&
        Services.ClientEnvironment.IsPythonReady &&
        Services.ClientEnvironment.IsDotNetSdkReady;

    string envProgressMsg = "";

    /// <summary>
    /// Builds one status row by hand; sequence numbers are fixed per call site so the renderer can
    /// match frames across renders, and 8 to 10 appear only for optional rows.
    /// </summary>
    RenderFragment RenderEnv(string label, bool isReady, bool optional = false) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ev" + (optional ? " ev-opt" : ""));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "ev-icon " + (isReady ? "ev-ok" : ""));
        // Both icon branches share sequence 4, since only one of them runs per render.
        if (isReady)
            builder.AddMarkupContent(4, "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"/><polyline points=\"22 4 12 14.01 9 11.01\"/></svg>");
        else
            builder.AddMarkupContent(4, "<svg viewBox=\"0 0 24 24\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"/><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"/><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"/></svg>");
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "ev-name");
        builder.AddContent(7, label);
        builder.CloseElement();
        if (optional)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "ev-tag");
            builder.AddContent(10, "可选");
            builder.CloseElement();
        }
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "ev-msg");
        builder.AddContent(13, isReady ? "已就绪" : "未安装");
        builder.CloseElement();
        builder.CloseElement();
    };

    async Task RefreshEnvironment()
    {
        isEnvRefreshing = true;
        // The sync runs on the thread pool so the UI stays responsive while the environment is
        // checked.
        await Task.Run(Services.ClientEnvironment.SyncEnvironment);
        isEnvRefreshing = false;
    }

    async Task InstallAllRequired()
    {
        isInstallingEnv = true;
        envProgressMsg = "";
        installException = null;
        // Shows the busy state before the long work begins.
        StateHasChanged();

        try
        {
            // Progress posts to the context captured here, and InvokeAsync moves the re-render
            // onto the renderer's dispatcher.
            IProgress<string> p = new Progress<string>(msg =>
            {
                envProgressMsg = msg;
                InvokeAsync(StateHasChanged);
            });

            // Each installer runs only if its part is not ready, in the order VC++ runtime,
            // Python, .NET SDK; a throw skips the rest and goes to the catch.
            await Task.Run(async () =>
            {
                if (!Services.ClientEnvironment.IsVCRedistReady)
                    await Services.ClientEnvironment.InstallVCppRedistAsync(p);
                if (!Services.ClientEnvironment.IsPythonReady)
                    await Services.ClientEnvironment.InstallPythonAsync(p);
                if (!Services.ClientEnvironment.IsDotNetSdkReady)
                    await Services.ClientEnvironment.InstallDotNetSdkAsync(p);
            });

            p.Report("验证环境");
            // Re-reads readiness so EnvAllReady reflects what the installers actually did.
            await RefreshEnvironment();
            envProgressMsg = "必要环境配置完成！";
        }
        catch (Exception e)
        {
            installException = e;
            // Clears the progress text so only the stored error is left to show.
            envProgressMsg = "";
        }
        finally
        {
            isInstallingEnv = false;
            StateHasChanged();
        }
    }

    async Task OnInstallCuda()
    {
        isInstallingCuda = true;
        envProgressMsg = "";
        installException = null;
        StateHasChanged();

        try
        {
            var p = new Progress<string>(msg =>
            {
                envProgressMsg = msg;
                InvokeAsync(StateHasChanged);
            });
            // No refresh follows here, and on failure the last progress message is kept rather
            // than cleared.
            await Task.Run(() => Services.ClientEnvironment.InstallCuda(p));
        }
        catch (Exception e)
        {
            installException = e;
        }
        finally
        {
            isInstallingCuda = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only forwards to the parent's callback; the parent chooses the next step.
    /// </summary>
    async Task OnNext() => await OnNextStep.InvokeAsync();
    async Task OnPrev() => await OnPrevStep.InvokeAsync();
}
