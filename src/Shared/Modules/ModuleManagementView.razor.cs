/*
 * Shows a two-pane module browser. The left pane holds the module folder tree taken from the
 * injected ModuleSystem; the right pane holds details of the selected module or a placeholder.
 * ModuleFolderUI reports the selection as a Type, which is turned into a module ID and resolved
 * again on each render. If that ID no longer resolves after a reload, the right pane falls back to
 * the placeholder. The component subscribes to ModuleSystem.ModulesLoadedAsync on initialization,
 * unsubscribes in Dispose, and re-renders on each load. An ErrorWindowUI at the top is bound
 * two-way to reloadException.
 */
using Belvirex.Components.Shared.Common;
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OneOf;

namespace Belvirex.Components.Shared.Modules;

public class ModuleManagementView : ComponentBase, IDisposable
{
    [Parameter] public Character Character { get; set; }
    [Parameter] public ChatActivity ChatActivity { get; set; }
    [Parameter] public bool IsReadOnly { get; set; }
    /// <summary>
    /// ModuleFilter is passed unchanged to ModuleFolderUI.
    /// </summary>
    [Parameter] public Func<string, bool> ModuleFilter { get; set; }

    [Inject] private ModuleSystem ModuleSystem { get; set; }

    /// <summary>
    /// The selection is stored as an ID rather than a Type, and each render resolves it with
    /// GetModule against the current module set.
    /// </summary>
    private string selectedModuleId;
    private Exception reloadException;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ErrorWindowUI>(0);
        builder.AddComponentParameter(1, "Title", "模块重载失败喵！");
        builder.AddComponentParameter(2, "Value", reloadException);
        builder.AddComponentParameter(3, "ValueChanged",
            EventCallback.Factory.Create<Exception>(this, value => { reloadException = value; }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display: flex; height: 100%; background: #fff; overflow: hidden;");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "width: 300px; flex-shrink: 0; border-right: 1px solid #f0f0f0; display: flex; flex-direction: column; background: #fafafa;");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "border-bottom: 1px solid #f0f0f0; background: #fff; display: flex; justify-content: space-between; align-items: flex-start;");
        builder.OpenComponent<Title>(11);
        builder.AddComponentParameter(12, "Level", 4);
        builder.AddComponentParameter(13, "Style", "margin: 12px;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(15, "功能管理")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "style", "flex: 1; overflow-y: auto; padding: 12px 8px; background: #fff; min-height: 0;");
        builder.OpenComponent<ModuleFolderUI>(19);
        // GetModuleFolder is called on every render, so the tree reflects whatever ModuleSystem
        // holds at that moment, including after a reload.
        builder.AddComponentParameter(20, "Context", ModuleSystem.GetModuleFolder());
        builder.AddComponentParameter(21, "IsReadOnly", IsReadOnly);
        builder.AddComponentParameter(22, "ModuleFilter", ModuleFilter);
        builder.AddComponentParameter(23, "OnModuleSelected", EventCallback.Factory.Create<Type>(this, HandleSelection));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "flex: 1; background: #fff; min-height: 0; min-width: 0; display: flex; flex-direction: column;");
        // Both a null ID and an ID that GetModule no longer resolves fall through to the
        // placeholder.
        if (selectedModuleId != null && ModuleSystem.GetModule(selectedModuleId) != null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "style", "flex: 1; padding: 32px; max-width: 1200px; min-height: 0; height: 100%;");
            builder.OpenComponent<ModuleDetailView>(29);
            builder.AddComponentParameter(30, "ModuleType", ModuleSystem.GetModule(selectedModuleId));
            builder.AddComponentParameter(31, "Character", Character);
            builder.AddComponentParameter(32, "ChatActivity", ChatActivity);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Flex>(33);
            builder.AddComponentParameter(34, "Direction", FlexDirection.Vertical);
            builder.AddComponentParameter(35, "Align", (OneOf<FlexAlign, string>)FlexAlign.Center);
            builder.AddComponentParameter(36, "Justify", (OneOf<FlexJustify, string>)FlexJustify.Center);
            builder.AddComponentParameter(37, "Style", "height: 100%; opacity: 0.5;");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(39);
                content.AddComponentParameter(40, "Type", IconType.Outline.Select);
                content.AddComponentParameter(41, "Style", "font-size: 48px; margin-bottom: 16px;");
                content.CloseComponent();

                content.OpenComponent<Text>(43);
                content.AddComponentParameter(44, "Style", "font-size: 16px;");
                content.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(46, "请选择一个模块以查看详情")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The handler is attached once per instance. Dispose must detach it, or ModuleSystem keeps
        // referencing and calling into a discarded component.
        ModuleSystem.ModulesLoadedAsync += OnModulesReloaded;
    }

    public void Dispose()
    {
        ModuleSystem.ModulesLoadedAsync -= OnModulesReloaded;
    }

    private void HandleSelection(Type type)
    {
        // If GetModuleID returns null for the type, selectedModuleId becomes null and the
        // placeholder is shown.
        selectedModuleId = ModuleSystem.GetModuleID(type);
        StateHasChanged();
    }

    private Task OnModulesReloaded(List<Type> types)
    {
        // The load event may be raised outside the renderer's synchronization context, so
        // StateHasChanged is routed through InvokeAsync. The handler returns a completed task
        // without waiting for that render.
        InvokeAsync(StateHasChanged);
        return Task.CompletedTask;
    }
}
