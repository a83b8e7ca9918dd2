/*
 * Renders a plugin-management tab by hand through RenderTreeBuilder: a header toolbar, a left menu
 * of plugin ids from PluginContext.AllPluginManifests, and a right pane showing the selected
 * plugin's manifest. The component subscribes to PluginContext.PluginEnvironmentSynced in
 * OnInitialized and unsubscribes in Dispose. Each sync event is marshalled onto the renderer
 * through InvokeAsync, rebuilt with LoadPlugins, and re-rendered. The toolbar and detail buttons
 * run blocking PluginContext calls inside Task.Run while a per-action flag shows a loading
 * spinner. Success raises a notification; any exception is stored in a field that ErrorWindowUI
 * displays and clears through its ValueChanged callback.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Belvirex.PluginContext;
using OneOf;
using System.Diagnostics;
using ErrorWindowUI = Belvirex.Components.Shared.Common.ErrorWindowUI;

namespace Belvirex.Components.Pages.SystemManagement;

public class PluginContextTab : ComponentBase, IDisposable
{
    [Inject]
    private INotificationService NotificationService { get; set; }
    [Inject]
    private Belvirex.PluginContext.PluginContext PluginContext { get; set; }

    /// <summary>
    /// Plugin ids sorted by LoadPlugins; an empty array makes BuildPluginList show the empty-state
    /// placeholder instead of the menu.
    /// </summary>
    private string[] allPluginIds = [];
    /// <summary>
    /// Mirrors selectedPluginId as a zero- or one-element array, because Menu takes its selection
    /// as SelectedKeys. Each change assigns a new array rather than mutating this one.
    /// </summary>
    private string[] selectedKeys = [];
    /// <summary>
    /// LoadPlugins sets this together with currentManifest, so the detail pane can dereference the
    /// manifest with ! whenever the id is non-null.
    /// </summary>
    private string? selectedPluginId = null;
    private PluginManifest? currentManifest = null;
    /// <summary>
    /// These three flags are bound to the Loading parameter of their buttons. Each is set before
    /// its await and cleared in a finally block.
    /// </summary>
    private bool isSyncing = false;
    private bool isReloading = false;
    private bool isRecompiling = false;
    /// <summary>
    /// Shown by ErrorWindowUI; a non-null value is the failure from the most recent toolbar or
    /// reload action.
    /// </summary>
    private Exception? exception;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site. Every nested RenderFragment starts its own
        // numbering at 0, which is why small numbers repeat across the helper methods.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "height: 100%; overflow: hidden; display: flex; flex-direction: column; background: #fafafa;");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "padding: 12px 16px; border-bottom: 1px solid #f0f0f0; display: flex; justify-content: space-between; align-items: center; background: #fff;");
        BuildHeader(builder);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "flex: 1; display: flex; overflow: hidden;");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "width: 360px; border-right: 1px solid #f0f0f0; overflow-y: auto; background: #fff;");
        BuildPluginList(builder);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", "flex: 1; overflow-y: auto; padding: 24px;");
        BuildPluginDetails(builder);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // ErrorWindowUI sits after the layout div, as a sibling, so it does not take part in the
        // flex layout.
        builder.OpenComponent<ErrorWindowUI>(10);
        builder.AddComponentParameter(11, "Value", exception);
        // Two-way binding: when the error window reports a new value, for example on close, the
        // field takes it. Because the callback is created with this as receiver, the component
        // re-renders afterwards.
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<Exception>(this, value => { exception = value; }));
        builder.CloseComponent();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Title>(0);
        builder.AddComponentParameter(1, "Level", 4);
        builder.AddComponentParameter(2, "Style", "margin: 0;");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(title => title.AddContent(0, "插件环境")));
        builder.CloseComponent();

        builder.OpenComponent<Flex>(4);
        // The explicit OneOf casts give the boxed parameter value the exact type the Flex
        // parameter declares. A plain string or enum passed through the object-typed
        // AddComponentParameter would not match that type.
        builder.AddComponentParameter(5, "Gap", (OneOf<FlexGap, string>)"12");
        builder.AddComponentParameter(6, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(toolbar =>
        {
            // Each button's loading state is read from its flag at render time, so the
            // StateHasChanged calls in the handlers are what make the spinners appear and
            // disappear.
            toolbar.AddContent(0, TooltipButton("清除并重新编译所有插件", ButtonType.Primary, IconType.Outline.PlayCircle,
                EventCallback.Factory.Create<MouseEventArgs>(this, RecompileAllPlugins), isRecompiling, "重新编译所有插件"));
            toolbar.AddContent(1, TooltipButton("同步本地插件环境", ButtonType.Primary, IconType.Outline.Reload,
                EventCallback.Factory.Create<MouseEventArgs>(this, SyncEnvironment), isSyncing, "同步环境"));
            toolbar.AddContent(2, TooltipButton("打开插件目录", ButtonType.Link, IconType.Outline.FolderOpen,
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenPluginFolder)));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a Button wrapped in a Tooltip. Type, Loading and ChildContent are added only when
    /// supplied, so an omitted one keeps the Button default. For example, the folder buttons pass
    /// no label and render icon-only. Skipped parameters keep their fixed sequence numbers, so the
    /// diff stays stable whichever options are present.
    /// </summary>
    private static RenderFragment TooltipButton(string tooltip, ButtonType? type, string icon, EventCallback<MouseEventArgs> onClick, bool? loading = null, string? label = null) => builder =>
    {
        builder.OpenComponent<Tooltip>(0);
        builder.AddComponentParameter(1, "Title", tooltip);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<Button>(0);
            if (type.HasValue)
                inner.AddComponentParameter(1, "Type", type.Value);
            inner.AddComponentParameter(2, "Icon", icon);
            inner.AddComponentParameter(3, "OnClick", onClick);
            if (loading.HasValue)
                inner.AddComponentParameter(4, "Loading", loading.Value);
            if (label != null)
                inner.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
            inner.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void BuildPluginList(RenderTreeBuilder builder)
    {
        // The empty branch uses sequence numbers 0–3 and the menu uses 4–8, so the two
        // alternatives never share a number when the list switches between empty and non-empty.
        if (allPluginIds.Length == 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "padding: 24px; text-align: center;");
            builder.OpenComponent<Empty>(2);
            builder.AddComponentParameter(3, "Description", (OneOf<string, bool?>)"暂无已安装插件");
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<Menu>(4);
        builder.AddComponentParameter(5, "Mode", MenuMode.Inline);
        builder.AddComponentParameter(6, "SelectedKeys", selectedKeys);
        builder.AddComponentParameter(7, "OnMenuItemClicked", EventCallback.Factory.Create<MenuItem>(this, OnMenuClick));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
        {
            // Each iteration reuses the same sequence numbers, which is the normal pattern for
            // loops in a render tree. Key here is Menu's item identifier that OnMenuItemClicked
            // hands back to OnMenuClick.
            foreach (var pluginId in allPluginIds)
            {
                items.OpenComponent<MenuItem>(0);
                items.AddComponentParameter(1, "Key", pluginId);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<Icon>(0);
                    item.AddComponentParameter(1, "Type", IconType.Outline.Appstore);
                    item.CloseComponent();
                    item.AddContent(2, " ");
                    item.OpenElement(3, "span");
                    item.AddContent(4, pluginId);
                    item.CloseElement();
                    // The loaded badge is recomputed on every render from
                    // CurrentPluginLoadContexts, so reloads show up the next time the list is
                    // drawn.
                    if (IsPluginLoaded(pluginId))
                    {
                        item.OpenComponent<Badge>(5);
                        item.AddComponentParameter(6, "Status", BadgeStatus.Processing);
                        item.AddComponentParameter(7, "Style", "margin-left: 8px;");
                        item.CloseComponent();
                    }
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildPluginDetails(RenderTreeBuilder builder)
    {
        // With no selection, which happens only when allPluginIds is empty after LoadPlugins, a
        // centred hint replaces the whole detail pane and its action buttons.
        if (selectedPluginId == null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display: flex; flex-direction: column; align-items: center; justify-content: center; height: 100%; opacity: 0.6;");
            builder.OpenComponent<Icon>(2);
            builder.AddComponentParameter(3, "Type", IconType.Outline.Appstore);
            builder.AddComponentParameter(4, "Style", "font-size: 48px; margin-bottom: 16px;");
            builder.CloseComponent();
            builder.OpenComponent<Text>(5);
            builder.AddComponentParameter(6, "Style", "font-size: 14px;");
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "请从左侧选择一个插件查看详情")));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // The title captures the id as it was at this render; the Descriptions items below read the
        // fields instead.
        var pluginId = selectedPluginId;

        builder.OpenComponent<Title>(8);
        builder.AddComponentParameter(9, "Level", 4);
        builder.AddComponentParameter(10, "Style", "margin-bottom: 16px;");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(title => title.AddContent(0, pluginId)));
        builder.CloseComponent();

        builder.OpenComponent<Descriptions>(12);
        builder.AddComponentParameter(13, "Bordered", true);
        builder.AddComponentParameter(14, "Column", (OneOf<int, Dictionary<string, int>>)1);
        builder.AddComponentParameter(15, "Size", DescriptionsSize.Small);
        builder.AddComponentParameter(16, "Style", "margin-bottom: 16px;");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
        {
            AddDescriptionsItem(items, "版本", version =>
            {
                version.OpenComponent<Text>(0);
                version.AddComponentParameter(1, "Code", true);
                // The ! relies on currentManifest being set whenever selectedPluginId is non-null.
                // The manifest is read when Descriptions draws the item, not captured here.
                version.AddComponentParameter(2, "ChildContent", (RenderFragment)(code => code.AddContent(0, currentManifest!.Version)));
                version.CloseComponent();
            });

            AddDescriptionsItem(items, "加载状态", state =>
            {
                // Reads the field, as 版本 does: Descriptions draws its items' content one render late,
                // when the captured id may be the previous selection's.
                var loaded = IsPluginLoaded(selectedPluginId!);
                state.OpenComponent<Tag>(0);
                state.AddComponentParameter(1, "Color", (OneOf<TagColor, string>)(loaded ? "green" : "red"));
                state.AddComponentParameter(2, "ChildContent", (RenderFragment)(tag => tag.AddContent(0, loaded ? "已加载" : "未加载")));
                state.CloseComponent();
            });

            AddDescriptionsItem(items, "功能依赖", deps =>
            {
                var dependencies = currentManifest!.Dependencies;
                // A null or empty dependency collection shows the secondary "none" text and
                // returns before the list container is opened.
                if (dependencies == null || dependencies.Count == 0)
                {
                    deps.OpenComponent<Text>(0);
                    deps.AddComponentParameter(1, "Type", TextElementType.Secondary);
                    deps.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "无功能依赖")));
                    deps.CloseComponent();
                    return;
                }

                deps.OpenElement(3, "div");
                deps.AddAttribute(4, "style", "display: flex; flex-direction: column; gap: 4px;");
                foreach (var dep in dependencies)
                {
                    deps.OpenElement(5, "div");
                    deps.OpenComponent<Tag>(6);
                    deps.AddComponentParameter(7, "ChildContent", (RenderFragment)(tag => tag.AddContent(0, dep.Key)));
                    deps.CloseComponent();
                    // Each dependency always shows its key as a tag. The value is rendered as a
                    // small code span only when it is non-empty.
                    if (!string.IsNullOrEmpty(dep.Value))
                    {
                        deps.OpenComponent<Text>(8);
                        deps.AddComponentParameter(9, "Code", true);
                        deps.AddComponentParameter(10, "Style", "font-size: 12px;");
                        deps.AddComponentParameter(11, "ChildContent", (RenderFragment)(code => code.AddContent(0, dep.Value)));
                        deps.CloseComponent();
                    }
                    deps.CloseElement();
                }
                deps.CloseElement();
            });

            AddDescriptionsItem(items, "环境依赖", envs =>
            {
                var environments = currentManifest!.Environments;
                if (environments == null || environments.Count == 0)
                {
                    envs.OpenComponent<Text>(0);
                    envs.AddComponentParameter(1, "Type", TextElementType.Secondary);
                    envs.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "无环境依赖")));
                    envs.CloseComponent();
                    return;
                }

                envs.OpenElement(3, "div");
                envs.AddAttribute(4, "style", "display: flex; flex-direction: column; gap: 8px;");
                foreach (var env in environments)
                {
                    envs.OpenElement(5, "div");
                    envs.OpenComponent<Tag>(6);
                    envs.AddComponentParameter(7, "Color", (OneOf<TagColor, string>)"blue");
                    envs.AddComponentParameter(8, "ChildContent", (RenderFragment)(tag => tag.AddContent(0, env.Key)));
                    envs.CloseComponent();
                    envs.OpenElement(9, "div");
                    envs.AddAttribute(10, "style", "margin-top: 4px; padding: 8px; background: #f5f5f5; border-radius: 4px; font-family: monospace; font-size: 12px;");
                    // Each environment's value is itself a collection of key/value entries, drawn
                    // one per line in a monospace block under the environment's tag.
                    foreach (var entry in env.Value)
                    {
                        envs.OpenElement(11, "div");
                        // Key and value are joined with no separator. For example, key "x" with
                        // value "y" gives "xy", and key "x" with an empty value gives "x".
                        envs.AddContent(12, string.IsNullOrEmpty(entry.Value) ? entry.Key : entry.Key + entry.Value);
                        envs.CloseElement();
                    }
                    envs.CloseElement();
                    envs.CloseElement();
                }
                envs.CloseElement();
            });
        }));
        builder.CloseComponent();

        builder.OpenComponent<Flex>(18);
        builder.AddComponentParameter(19, "Gap", (OneOf<FlexGap, string>)"8");
        builder.AddComponentParameter(20, "Style", "margin-top: 16px;");
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<Button>(0);
            actions.AddComponentParameter(1, "Type", ButtonType.Primary);
            actions.AddComponentParameter(2, "Icon", IconType.Outline.Reload);
            actions.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadSelectedPlugin));
            // Loading follows isReloading, which ReloadSelectedPlugin toggles around its
            // background call.
            actions.AddComponentParameter(4, "Loading", isReloading);
            actions.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "重载此插件")));
            actions.CloseComponent();
            actions.AddContent(6, TooltipButton("打开此插件的文件夹", null, IconType.Outline.FolderOpen,
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenCurrentPluginFolder)));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared wrapper that places one titled DescriptionsItem. The content fragment runs when
    /// Descriptions renders its children, not when this method is called.
    /// </summary>
    private static void AddDescriptionsItem(RenderTreeBuilder builder, string title, RenderFragment content)
    {
        builder.OpenComponent<DescriptionsItem>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Subscribe first, then invoke the handler directly with a default report. This performs
        // the initial load through the same path as later syncs; the handler ignores its argument.
        PluginContext.PluginEnvironmentSynced += OnPluginEnvironmentSynced;
        OnPluginEnvironmentSynced(default);
    }

    public void Dispose()
    {
        // Detaches from the injected PluginContext, so later syncs no longer call into this
        // component.
        PluginContext.PluginEnvironmentSynced -= OnPluginEnvironmentSynced;
    }

    private void OnPluginEnvironmentSynced(PluginSyncReport report)
    {
        // The sync event can be raised off the renderer's thread, for example when
        // SyncPluginEnvironment runs inside Task.Run. InvokeAsync moves the field updates and
        // StateHasChanged onto the component's dispatcher.
        InvokeAsync(() =>
        {
            LoadPlugins();
            StateHasChanged();
        });
    }

    private void LoadPlugins()
    {
        var manifests = PluginContext.AllPluginManifests;
        // Ordered with the default string comparer. For example, manifest keys {"b","a"} give
        // ["a","b"], and with no surviving selection "a" becomes selected.
        allPluginIds = manifests.Keys.OrderBy(id => id).ToArray();

        // 如果当前选中的插件仍存在，则更新信息
        if (selectedPluginId != null && manifests.TryGetValue(selectedPluginId, out var manifest))
        {
            this.currentManifest = manifest;
            return;
        }

        // 否则默认选中第一个插件
        if (allPluginIds.Length > 0)
        {
            selectedPluginId = allPluginIds[0];
            currentManifest = manifests[selectedPluginId];
            selectedKeys = [selectedPluginId];
        }
        else
        {
            // No plugins remain, so the id, manifest and menu keys are all cleared together, and
            // the detail pane shows its placeholder.
            selectedPluginId = null;
            currentManifest = null;
            selectedKeys = [];
        }
    }

    /// <summary>
    /// Handles a menu click. The id and keys are updated unconditionally, while the manifest is
    /// replaced only when AllPluginManifests still holds the clicked key.
    /// </summary>
    private void OnMenuClick(MenuItem item)
    {
        selectedPluginId = item.Key;
        selectedKeys = [item.Key];
        var manifests = PluginContext.AllPluginManifests;
        if (manifests.TryGetValue(item.Key, out var manifest))
        {
            currentManifest = manifest;
        }
    }

    private bool IsPluginLoaded(string pluginId)
    {
        // A plugin counts as loaded exactly when PluginContext has a load context registered under
        // its id.
        return PluginContext.CurrentPluginLoadContexts.ContainsKey(pluginId);
    }

    private async Task SyncEnvironment()
    {
        isSyncing = true;
        // The flag is set and rendered before the first await, so the spinner shows while the
        // blocking sync runs on a thread-pool thread.
        StateHasChanged();

        try
        {
            await Task.Run(() => PluginContext.SyncPluginEnvironment());
            // After the await, execution resumes on the component's context, so the list can be
            // rebuilt here directly.
            LoadPlugins();
            NotificationService.Success(new NotificationConfig
            {
                Message = "插件环境已同步"
            });
        }
        catch (Exception ex)
        {
            // The failure is handed to ErrorWindowUI instead of propagating out of the click
            // handler; no success notification is sent on this path.
            exception = ex;
            StateHasChanged();
        }
        finally
        {
            // Runs on both success and failure, so the button never stays in its loading state.
            isSyncing = false;
            StateHasChanged();
        }
    }

    private async Task RecompileAllPlugins()
    {
        isRecompiling = true;
        StateHasChanged();

        // Order matters: clearing the DLLs first means the following sync rebuilds every plugin.
        // Unlike SyncEnvironment, this method does not call LoadPlugins itself.
        try
        {
            // 先清理所有插件的 DLL
            await Task.Run(() => PluginContext.ClearAllPluginDll());
            // 然后同步环境，重新编译所有插件
            await Task.Run(() => PluginContext.SyncPluginEnvironment());
            NotificationService.Success(new NotificationConfig
            {
                Message = "所有插件已重新编译"
            });
        }
        catch (Exception ex)
        {
            exception = ex;
            StateHasChanged();
        }
        finally
        {
            isRecompiling = false;
            StateHasChanged();
        }
    }

    private async Task ReloadSelectedPlugin()
    {
        // Without a selection there is nothing to reload, so the flag is never set and no
        // background work starts.
        if (selectedPluginId == null) return;

        isReloading = true;
        StateHasChanged();

        try
        {
            // 强制重载此插件 DLL
            await Task.Run(() => PluginContext.ReloadPluginDll(selectedPluginId, true));
            // Reloading changes which load contexts exist, so the list is rebuilt to refresh the
            // loaded badge and status tag.
            LoadPlugins();
            NotificationService.Success(new NotificationConfig
            {
                Message = $"插件 {selectedPluginId} 已重载"
            });
        }
        catch (Exception ex)
        {
            exception = ex;
            StateHasChanged();
        }
        finally
        {
            isReloading = false;
            StateHasChanged();
        }
    }

    private void OpenPluginFolder()
    {
        // UseShellExecute lets the operating system open a directory path with its default handler
        // instead of treating it as an executable.
        var psi = new ProcessStartInfo
        {
            FileName = PluginContext.PluginRootDirectory,
            UseShellExecute = true
        };
        // Process.Start can return null when no new process is started. Disposing only releases
        // the process handle; it does not close the opened window.
        Process.Start(psi)?.Dispose();
    }

    private void OpenCurrentPluginFolder()
    {
        if (selectedPluginId == null) return;

        // The path comes from PluginContext for the selected id; this method performs no existence
        // check before handing it to the shell.
        var pluginDir = PluginContext.GetPluginDirectoryPath(selectedPluginId);
        var psi = new ProcessStartInfo
        {
            FileName = pluginDir,
            UseShellExecute = true
        };
        Process.Start(psi)?.Dispose();
    }
}
